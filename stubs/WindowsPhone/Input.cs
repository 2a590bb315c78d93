// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): System.Windows.Input.
// Positions are frame coordinates of the layout model (see Layout), taken relative to an element on request.
namespace System.Windows.Input
{
    /// <summary>
    /// Only three keys exist here, so their numbers do not match the platform's Key enum. That enum
    /// lists the whole keyboard and gives Enter and Unknown other values.
    /// </summary>
    public enum Key { None, Enter, Unknown }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point m_Root;
        internal MouseEventArgs(Point root) { m_Root = root; }

        public Point GetPosition(UIElement relativeTo)
        {
            Point origin = relativeTo == null ? new Point() : Layout.RootPosition(relativeTo);
            return new Point(m_Root.X - origin.X, m_Root.Y - origin.Y);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        internal MouseButtonEventArgs(Point root) : base(root) { }
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public sealed class ManipulationDelta
    {
        internal ManipulationDelta(Point translation) { Translation = translation; }
        public Point Translation { get; }
    }

    public sealed class ManipulationVelocities
    {
        internal ManipulationVelocities(Point linear) { LinearVelocity = linear; }
        public Point LinearVelocity { get; }
    }

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
        internal ManipulationStartedEventArgs(Point origin) { ManipulationOrigin = origin; }
        public Point ManipulationOrigin { get; }
        public bool Handled { get; set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        internal ManipulationDeltaEventArgs(Point origin, ManipulationDelta cumulative) { ManipulationOrigin = origin; CumulativeManipulation = cumulative; }
        public Point ManipulationOrigin { get; }
        public ManipulationDelta CumulativeManipulation { get; }
        public bool Handled { get; set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        internal ManipulationCompletedEventArgs(Point origin, ManipulationDelta total, ManipulationVelocities velocities) { ManipulationOrigin = origin; TotalManipulation = total; FinalVelocities = velocities; }
        public Point ManipulationOrigin { get; }
        public ManipulationDelta TotalManipulation { get; }
        public ManipulationVelocities FinalVelocities { get; }
        public bool Handled { get; set; }
    }
}
