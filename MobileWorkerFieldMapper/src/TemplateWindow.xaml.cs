/*
 * The window gets its list only once, in the constructor, and binds it as the list box's items.
 * The map button raises the event with the selected row and then closes the window. The exit
 * button closes the window without raising anything.
 */
using System.Collections.Generic;
using System.Windows;
using MobileWorkerFieldMapper.Model;

namespace MobileWorkerFieldMapper
{
    /// <summary>
    /// Interaction logic for TemplateWindow.xaml: lists the active templates and raises MapTemplateInvoke with the chosen one.
    /// </summary>
    public partial class TemplateWindow : Window
    {
        public event MapTemplateHandler MapTemplateInvoke;
        public delegate void MapTemplateHandler(MobileWorkerFieldMapperTemplateTypeModel item);

        public TemplateWindow(List<MobileWorkerFieldMapperTemplateTypeModel> items)
        {
            InitializeComponent();
            TemplateListBox.ItemsSource = items;
        }

        private void btMap_Click(object sender, RoutedEventArgs e)
        {
            var item = TemplateListBox.SelectedItem as MobileWorkerFieldMapperTemplateTypeModel;
            // With nothing selected the click does nothing and the window stays open.
            if (item == null)
            {
                return;
            }
            // Subscribers run before Close, while the window is still open; with no subscriber the
            // window still closes.
            MapTemplateInvoke?.Invoke(item);
            Close();
        }

        private void btExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
