// Stand-in for the Windows Phone 7 platform: the Silverlight for Windows Phone Toolkit's parts that the app
// uses (gestures, PerformanceProgressBar, ListPicker). Gesture events bubble from the element to its parents.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls
{
    public class GestureEventArgs : EventArgs
    {
        internal Point m_Root;
        public object OriginalSource { get; internal set; }
        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            Point origin = relativeTo == null ? new Point() : Layout.RootPosition(relativeTo);
            return new Point(m_Root.X - origin.X, m_Root.Y - origin.Y);
        }
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }
        public double VerticalChange { get; internal set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }
        public double VerticalChange { get; internal set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public double HorizontalVelocity { get; internal set; }
        public double VerticalVelocity { get; internal set; }
    }

    public class PinchStartedGestureEventArgs : GestureEventArgs
    {
        public double Distance { get; internal set; }
    }

    public class PinchGestureEventArgs : GestureEventArgs
    {
        public double DistanceRatio { get; internal set; }
    }

    public class GestureListener : DependencyObject
    {
        /// <summary>
        /// The toolkit's listener also has DoubleTap, DragStarted, PinchCompleted and
        /// GestureCompleted, which this stub lacks.
        /// </summary>
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<GestureEventArgs> GestureBegin;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<FlickGestureEventArgs> Flick;
        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;
        public event EventHandler<PinchGestureEventArgs> PinchDelta;

        internal void Raise(string gesture, object sender, GestureEventArgs e)
        {
            switch (gesture)
            {
                case "Tap": if (Tap != null) Tap(sender, e); break;
                case "Hold": if (Hold != null) Hold(sender, e); break;
                case "GestureBegin": if (GestureBegin != null) GestureBegin(sender, e); break;
                case "DragDelta": if (DragDelta != null) DragDelta(sender, (DragDeltaGestureEventArgs)e); break;
                case "DragCompleted": if (DragCompleted != null) DragCompleted(sender, (DragCompletedGestureEventArgs)e); break;
                case "Flick": if (Flick != null) Flick(sender, (FlickGestureEventArgs)e); break;
                case "PinchStarted": if (PinchStarted != null) PinchStarted(sender, (PinchStartedGestureEventArgs)e); break;
                case "PinchDelta": if (PinchDelta != null) PinchDelta(sender, (PinchGestureEventArgs)e); break;
                default: throw new ArgumentException("Unknown gesture " + gesture);
            }
        }
    }

    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty =
            DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService), null);

        public static void SetGestureListener(DependencyObject obj, GestureListener value) { obj.SetValue(GestureListenerProperty, value); }

        internal static void Raise(UIElement source, string gesture, GestureEventArgs e)
        {
            e.OriginalSource = source;
            for (UIElement el = source; el != null && !e.Handled; el = el.m_Parent)
            {
                var listener = (GestureListener)el.GetValue(GestureListenerProperty);
                if (listener != null) listener.Raise(gesture, el, e);
            }
        }
    }

    public class PerformanceProgressBar : ProgressBar { }

    public enum ListPickerMode { Normal, Expanded, Full }

    // A tap opens its list; choosing an item selects it and closes the list. It always has a selection.
    public class ListPicker : Selector
    {
        public ListPickerMode ListPickerMode { get; set; }
        public object Header { get; set; }

        /// <summary>
        /// Opens inline whatever the number of items, while the toolkit's picker opens full-screen
        /// once the items exceed its ItemCountThreshold.
        /// </summary>
        internal override void OnTapped() { if (ListPickerMode == ListPickerMode.Normal) ListPickerMode = ListPickerMode.Expanded; }
        internal override void OnSelected() { ListPickerMode = ListPickerMode.Normal; }

        internal override void OnItemsRefreshed()
        {
            base.OnItemsRefreshed();
            if (SelectedIndex < 0 && CurrentItems.Count > 0) SelectedIndex = 0;
        }
    }
}
