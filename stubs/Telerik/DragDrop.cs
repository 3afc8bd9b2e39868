// Stands in for Telerik's WPF drag-and-drop (namespace Telerik.Windows.DragDrop, assembly Telerik.Windows.Controls):
// the members MobileWorkerFieldMapper's MapperWindow calls, carried over WPF's own System.Windows.DragDrop.
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.DragDrop")]

namespace Telerik.Windows.DragDrop
{
    public interface IDragPayload
    {
        void SetData(string format, object value);
    }

    class DragPayload : IDragPayload
    {
        internal readonly DataObject Data = new DataObject();
        public void SetData(string format, object value) => Data.SetData(format, value);
    }

    public static class DragDropPayloadManager
    {
        /// <summary>
        /// The data converter is ignored, so the payload carries only the formats set through
        /// SetData, unlike Telerik, which uses the converter to supply further formats on request.
        /// </summary>
        public static IDragPayload GeneratePayload(object dataConverter) => new DragPayload();

        public static object GetDataFromObject(object data, string format)
        {
            var dataObject = (data as DragPayload)?.Data ?? data as IDataObject;
            return dataObject != null && dataObject.GetDataPresent(format) ? dataObject.GetData(format) : null;
        }
    }

    public class DragInitializeEventArgs : RoutedEventArgs
    {
        public DragInitializeEventArgs(RoutedEvent e, object source) : base(e, source) { }
        /// <summary>
        /// DragVisual is stored but never read, so no drag visual follows the cursor as it does in
        /// Telerik.
        /// </summary>
        public object DragVisual { get; set; }
        public DragDropEffects AllowedEffects { get; set; }
        public object Data { get; set; }
    }

    public class DragEventArgs : RoutedEventArgs
    {
        public DragEventArgs(RoutedEvent e, object source, object data, DragDropEffects effects) : base(e, source) { Data = data; Effects = effects; }
        public object Data { get; }
        public DragDropEffects Effects { get; set; }
    }

    public class DragDropCompletedEventArgs : RoutedEventArgs
    {
        public DragDropCompletedEventArgs(RoutedEvent e, object source, object data, DragDropEffects effects) : base(e, source) { Data = data; Effects = effects; }
        public object Data { get; }
        public DragDropEffects Effects { get; }
    }

    public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);
    public delegate void DragEventHandler(object sender, DragEventArgs e);
    public delegate void DragDropCompletedEventHandler(object sender, DragDropCompletedEventArgs e);

    public static class DragDropManager
    {
        public static readonly DependencyProperty AllowCapturedDragProperty = DependencyProperty.RegisterAttached(
            "AllowCapturedDrag", typeof(bool), typeof(DragDropManager), new PropertyMetadata(false));
        public static bool GetAllowCapturedDrag(DependencyObject element) => (bool)element.GetValue(AllowCapturedDragProperty);
        public static void SetAllowCapturedDrag(DependencyObject element, bool value) => element.SetValue(AllowCapturedDragProperty, value);

        static readonly RoutedEvent DragInitializeEvent = EventManager.RegisterRoutedEvent("DragInitialize", RoutingStrategy.Bubble, typeof(DragInitializeEventHandler), typeof(DragDropManager));
        static readonly RoutedEvent DropEvent = EventManager.RegisterRoutedEvent("Drop", RoutingStrategy.Bubble, typeof(DragEventHandler), typeof(DragDropManager));
        static readonly RoutedEvent DragDropCompletedEvent = EventManager.RegisterRoutedEvent("DragDropCompleted", RoutingStrategy.Bubble, typeof(DragDropCompletedEventHandler), typeof(DragDropManager));

        static readonly DependencyProperty DragStartProperty = DependencyProperty.RegisterAttached("DragStart", typeof(Point?), typeof(DragDropManager));

        public static void AddDragInitializeHandler(UIElement element, DragInitializeEventHandler handler)
        {
            element.AddHandler(DragInitializeEvent, handler);
            element.PreviewMouseLeftButtonDown += (s, e) => element.SetValue(DragStartProperty, e.GetPosition(element));
            element.PreviewMouseMove += (s, e) => StartDrag(element, e);
        }

        public static void AddDropHandler(UIElement element, DragEventHandler handler, bool handledEventsToo = false)
        {
            element.AllowDrop = true;
            element.AddHandler(DropEvent, handler, handledEventsToo);
            element.Drop += (s, e) =>
            {
                var target = e.OriginalSource as UIElement ?? element;
                var args = new DragEventArgs(DropEvent, target, e.Data, e.Effects);
                target.RaiseEvent(args);
                e.Effects = args.Effects;
                e.Handled = true;
            };
        }

        public static void AddDragDropCompletedHandler(UIElement element, DragDropCompletedEventHandler handler, bool handledEventsToo = false)
        {
            element.AddHandler(DragDropCompletedEvent, handler, handledEventsToo);
        }

        // A drag starts when the left button moves far enough from where it went down over an element allowed to drag.
        static void StartDrag(UIElement element, MouseEventArgs e)
        {
            var start = (Point?)element.GetValue(DragStartProperty);
            if (e.LeftButton != MouseButtonState.Pressed || start == null)
                return;
            var moved = e.GetPosition(element) - start.Value;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            element.ClearValue(DragStartProperty);
            var source = e.OriginalSource as UIElement;
            // Here only AllowCapturedDrag, set on the source or an ancestor below the element,
            // lets a drag start; Telerik's separate AllowDrag attached property has no part in
            // this stub.
            if (source == null || !AllowsDrag(source, element))
                return;
            var init = new DragInitializeEventArgs(DragInitializeEvent, source);
            source.RaiseEvent(init);
            if (init.Data == null)
                return;
            var effects = System.Windows.DragDrop.DoDragDrop(source, (init.Data as DragPayload)?.Data ?? init.Data, init.AllowedEffects);
            source.RaiseEvent(new DragDropCompletedEventArgs(DragDropCompletedEvent, source, init.Data, effects));
        }

        static bool AllowsDrag(DependencyObject from, UIElement upTo)
        {
            for (var d = from; d != null && d != upTo; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (GetAllowCapturedDrag(d))
                    return true;
            return false;
        }
    }
}
