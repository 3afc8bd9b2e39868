/*
 * A dialog in which source fields are dragged onto destination slots with Telerik's
 * DragDropManager. A drag from the source list carries its FieldModel under one payload key.
 * Dropping it on a slot of the same FieldType makes it that slot's source and returns any source
 * it displaced. The completed handler then removes the dragged field from the source list.
 * Dragging an assigned source out of a slot uses a second key, puts the field back and clears the
 * slot. Both list boxes are bound to the constructor's lists and are refreshed by hand after each
 * change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MobileWorkerFieldMapper.Enum;
using MobileWorkerFieldMapper.Model;
using Telerik.Windows.DragDrop;

namespace MobileWorkerFieldMapper
{
    /// <summary>
    /// Interaction logic for MapperWindow.xaml
    /// </summary>
    public partial class MapperWindow : Window
    {
        /// <summary>
        /// Two separate payload keys record which list a drag started from, so each handler reads
        /// only the payload it expects.
        /// </summary>
        private const string _dragDataFromDestination = "DragDataFromDestination";
        private const string _dragDataFromSource = "DragDataFromSource";

        private List<MapFieldModel> _destination;
        private List<FieldModel> _source;

        /// <summary>
        /// Raised by the Save button with a copy of the slot list; Mapper stores it.
        /// </summary>
        public event SaveMapFieldsHandler SaveMapFieldsInvoke;
        public delegate void SaveMapFieldsHandler(List<MapFieldModel> items);

        public MapperWindow(List<FieldModel> source, List<MapFieldModel> destination)
        {
            InitializeComponent();
            _source = source;
            _destination = destination;

            // The lists are bound by reference, so edits made here also change the lists Mapper
            // passed in.
            SourceListBox.ItemsSource = _source;
            DestinationListBox.ItemsSource = _destination;
            DragDropManager.AddDragInitializeHandler(SourceListBox, OnDragInitializeSource);
            DragDropManager.AddDragInitializeHandler(DestinationListBox, OnDragInitializeDestination);
            // The trailing true makes the drop handler run even for drops already marked handled.
            DragDropManager.AddDropHandler(DestinationListBox, OnDropToDestination, true);
            DragDropManager.AddDragDropCompletedHandler(SourceListBox, OnDragCompletedFromSource, true);
            DragDropManager.AddDragDropCompletedHandler(DestinationListBox, OnDragCompletedFromDestination);
        }

        /// <summary>
        /// Drag from destination list completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDragCompletedFromDestination(object sender, Telerik.Windows.DragDrop.DragDropCompletedEventArgs args) {
            // Any finished drag whose effect is not Scroll returns the field, including a drop
            // outside a slot.
            if (args.Effects != DragDropEffects.Scroll) {
                var list = (sender as ListBox).ItemsSource as IList<MapFieldModel>;
                var draggedData = DragDropPayloadManager.GetDataFromObject(args.Data, _dragDataFromDestination) as FieldModel;
                if (list != null && draggedData != null) {
                    AddListBoxSourceItem(draggedData);

                    // Finds the first slot whose source has the dragged field's name and clears
                    // it.
                    var item = list.Where(t => t.SourceField?.FieldName == draggedData.FieldName).FirstOrDefault();
                    if (item != null)
                    {
                        item.SourceField = null;
                        RefreshListBoxes();
                    }
                }
            }
        }
        /// <summary>
        /// Drag initialize from destination list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDragInitializeDestination(object sender, Telerik.Windows.DragDrop.DragInitializeEventArgs args) {
            // An empty slot returns early without a payload, so it has nothing to hand back on
            // completion.
            var mapField = (args.OriginalSource as FrameworkElement).DataContext as MapFieldModel;
            if (mapField?.SourceField == null)
            {
                return;
            }
            // The drag visual shows only the slot's source field, rendered with the shared
            // ItemTemplate resource.
            args.DragVisual = new ContentControl { ContentTemplate = this.LayoutRoot.Resources["ItemTemplate"] as DataTemplate, Content = mapField.SourceField };
            args.AllowedEffects = DragDropEffects.All;

            args.Handled = true;

            IDragPayload dragPayload = DragDropPayloadManager.GeneratePayload(null);
            dragPayload.SetData(_dragDataFromDestination, mapField.SourceField);

            args.Data = dragPayload;
        }

        /// <summary>
        /// Drag from source list completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDragCompletedFromSource(object sender, Telerik.Windows.DragDrop.DragDropCompletedEventArgs args)
        {
            // Only Copy counts as success, and OnDropToDestination sets it only after a
            // type-matched assignment. Refused drops leave the field in the source list.
            if (args.Effects == DragDropEffects.Copy) {
                var list = (sender as ListBox).ItemsSource as IList;
                var data = DragDropPayloadManager.GetDataFromObject(args.Data, _dragDataFromSource);
                // Removes the same object that was just assigned to a slot, so it cannot be mapped
                // twice.
                list.Remove(data);
                RefreshListBoxes();
            }
        }

        /// <summary>
        /// Drop to destination list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDropToDestination(object sender, Telerik.Windows.DragDrop.DragEventArgs args)
        {
            var list = (sender as ListBox).ItemsSource as IList<MapFieldModel>;
            var draggedData = DragDropPayloadManager.GetDataFromObject(args.Data, _dragDataFromSource) as FieldModel;
            // A drag started in a slot carries only the destination key, so draggedData is null
            // here. The drop is refused, and the completed handler then unmaps that source.
            if (draggedData != null && args.Effects != DragDropEffects.None)
            {
                var mapFieldModelItem = (args.OriginalSource as FrameworkElement).DataContext as MapFieldModel;

                // Find drop target.
                var item = list.Where(t => t.DestinationField.FieldName == mapFieldModelItem?.DestinationField.FieldName).FirstOrDefault();
                if (item != null)
                {
                    // FieldType must match exactly; for example, a Number source dropped on a Date
                    // slot is refused with a message, and the source stays in its list.
                    if (!IsFieldTypeEqual(draggedData.FieldType, item.DestinationField.FieldType))
                    {
                        MessageBox.Show($"Source field {draggedData.FieldLabel} type {draggedData.FieldTypeName} not match destination field {item.DestinationField.FieldLabel} type {item.DestinationField.FieldTypeName}");
                        args.Effects = DragDropEffects.None;
                        return;

                    }
                    else {
                        
                        // Copy tells OnDragCompletedFromSource to take the dragged field out of
                        // the source list.
                        args.Effects = DragDropEffects.Copy;

                        // A source already in the slot goes back to the source list before it is
                        // replaced; an empty slot passes null, which is ignored.
                        AddListBoxSourceItem(item?.SourceField);

                        item.SourceField = draggedData;

                    }
                   

                }
            }
            else {
                args.Effects = DragDropEffects.None;
            }
        }
        /// <summary>
        /// Drag initialize from source list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDragInitializeSource(object sender, Telerik.Windows.DragDrop.DragInitializeEventArgs args)
        {
            // The DataContext of the element under the pointer is used as both the drag visual's
            // content and the payload.
            var dataContext = (args.OriginalSource as FrameworkElement).DataContext;
            args.DragVisual = new ContentControl { ContentTemplate = this.LayoutRoot.Resources["ItemTemplate"] as DataTemplate, Content = dataContext };
            args.AllowedEffects = DragDropEffects.All;

            args.Handled = true;

            IDragPayload dragPayload = DragDropPayloadManager.GeneratePayload(null);
            dragPayload.SetData(_dragDataFromSource, (args.OriginalSource as FrameworkElement).DataContext);

            args.Data = dragPayload;
        }

        private void btExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            // A shallow copy: Mapper can remove empty slots from it without changing this list,
            // but the slot objects themselves are shared.
            var destination = DestinationListBox.ItemsSource as List<MapFieldModel>;
            var itemsCopy = new List<Model.MapFieldModel>();
            destination.ForEach(t => {
                itemsCopy.Add(t);
            });
            // When nothing is subscribed, the click does nothing.
            SaveMapFieldsInvoke?.Invoke(itemsCopy);
        }

        /// <summary>
        /// Refresh list boxes
        /// </summary>
        private void RefreshListBoxes() {
            // Needed because the bound List<T> objects raise no change notifications, so the boxes
            // would not show edits otherwise.
            SourceListBox.Items.Refresh();
            DestinationListBox.Items.Refresh();
        }

        /// <summary>
        /// Is fields type equal.
        /// </summary>
        /// <param name="type1">Field type 1.</param>
        /// <param name="type2">Field type 2.</param>
        /// <returns></returns>
        private bool IsFieldTypeEqual(Enum.FieldTypeEnum type1, Enum.FieldTypeEnum type2) {
            // Compares FieldType only; CastType plays no part in the check.
            return type1 == type2;
        }

        /// <summary>
        /// Null is ignored, so callers can pass a slot's possibly empty source directly; other
        /// items are appended at the end.
        /// </summary>
        private void AddListBoxSourceItem(FieldModel item) {

            if (item == null)
            {
                return;
            }
            (SourceListBox.ItemsSource as IList<FieldModel>).Add(item);

        }


    }
}
