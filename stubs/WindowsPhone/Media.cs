// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): System.Windows.Media,
// its imaging and animation. Nothing is drawn; transforms do their arithmetic, bitmaps read their size
// from PNG or JPEG headers, and a storyboard applies its animations' end values at once.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    // Reads a URI's content off the UI thread: http(s) from the network, anything else from the app's resources.
    internal static class Fetch
    {
        private static readonly HttpClient s_Http = new HttpClient();

        internal static void Start(Uri uri, Action<byte[]> done)
        {
            if (!uri.IsAbsoluteUri || uri.Scheme == "file")
            {
                Resources.StreamResourceInfo info = Application.GetResourceStream(uri);
                byte[] data = null;
                if (info != null) using (var ms = new MemoryStream()) { info.Stream.CopyTo(ms); data = ms.ToArray(); }
                done(data);
                return;
            }
            DispatcherSynchronizationContext.Begin();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                byte[] data = null;
                try
                {
                    using (HttpResponseMessage resp = s_Http.GetAsync(uri).Result)
                        if (resp.IsSuccessStatusCode) data = resp.Content.ReadAsByteArrayAsync().Result;
                }
                catch { }
                done(data);
                DispatcherSynchronizationContext.End();
            });
        }
    }
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public abstract class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; }
    }

    public abstract class ImageSource : DependencyObject { }

    public abstract class GeneralTransform : DependencyObject
    {
        public abstract Point Transform(Point point);
    }

    public abstract class Transform : GeneralTransform { }

    public sealed class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double), typeof(TranslateTransform), null);
        public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double), typeof(TranslateTransform), null);
        public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
        public double Y { get { return (double)GetValue(YProperty); } set { SetValue(YProperty, value); } }
        public override Point Transform(Point point) { return new Point(point.X + X, point.Y + Y); }
    }

    public sealed class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public override Point Transform(Point point) { return new Point(CenterX + (point.X - CenterX) * ScaleX, CenterY + (point.Y - CenterY) * ScaleY); }
    }

    public sealed class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }

        public override Point Transform(Point point)
        {
            double a = Angle * Math.PI / 180, dx = point.X - CenterX, dy = point.Y - CenterY;
            return new Point(CenterX + dx * Math.Cos(a) - dy * Math.Sin(a), CenterY + dx * Math.Sin(a) + dy * Math.Cos(a));
        }
    }

    public sealed class CompositeTransform : Transform
    {
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double ScaleX { get; set; } = 1.0;
        public double ScaleY { get; set; } = 1.0;
        public override Point Transform(Point point) { return new Point(point.X * ScaleX + TranslateX, point.Y * ScaleY + TranslateY); }
    }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            UIElement el = reference as UIElement;
            return el != null ? el.VisualChildren.Count() : 0;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren.ElementAt(childIndex);
        }

        // The shown elements of the subtree that hold the point (frame coordinates), topmost first.
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            var hits = new List<UIElement>();
            Collect(subtree, intersectingPoint, hits);
            hits.Reverse();
            return hits;
        }

        private static void Collect(UIElement el, Point p, List<UIElement> hits)
        {
            if (el.Visibility != Visibility.Visible) return;
            if (Layout.Contains(el, p)) hits.Add(el);
            foreach (UIElement child in el.VisualChildren) Collect(child, p, hits);
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        internal bool m_bKnown, m_bOpened;
        private List<Action> m_WhenKnown = new List<Action>();

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        // PNG and JPEG give their size from their header; anything else fails to open.
        public void SetSource(Stream streamSource)
        {
            using (var ms = new MemoryStream()) { streamSource.CopyTo(ms); Decode(ms.ToArray()); }
        }

        internal void Decode(byte[] data)
        {
            int w = 0, h = 0;
            if (data != null && data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            }
            else if (data != null && data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + ((data[i + 2] << 8) | data[i + 3]))
                {
                    byte marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (data[i + 5] << 8) | data[i + 6];
                        w = (data[i + 7] << 8) | data[i + 8];
                        break;
                    }
                }
            }
            PixelWidth = w;
            PixelHeight = h;
            m_bOpened = w > 0 && h > 0;
            m_bKnown = true;
            List<Action> waiting = m_WhenKnown;
            m_WhenKnown = new List<Action>();
            foreach (Action a in waiting) a();
        }

        internal void WhenKnown(Action action)
        {
            if (m_bKnown) action(); else m_WhenKnown.Add(action);
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        private Uri m_UriSource;

        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        // An http URI is fetched; a relative one is the app's resource.
        public Uri UriSource
        {
            get { return m_UriSource; }
            set
            {
                m_UriSource = value;
                if (value == null) return;
                Dispatcher dispatcher = Dispatcher;
                Fetch.Start(value, data => dispatcher.BeginInvoke(() => { if (m_UriSource == value) Decode(data); }));
            }
        }
    }
}

namespace System.Windows.Media.Animation
{
    public enum FillBehavior { HoldEnd, Stop }
    public enum ClockState { Active, Filling, Stopped }
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public interface IEasingFunction { double Ease(double normalizedTime); }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
        /// <summary>
        /// Returns its input unchanged for every subclass and every EasingMode. The platform's
        /// easing functions bend the curve according to their kind and mode. Here the ease makes no
        /// difference anyway, because end values are applied at once.
        /// </summary>
        public double Ease(double normalizedTime) { return normalizedTime; }
    }

    public class CubicEase : EasingFunctionBase { }
    public class BackEase : EasingFunctionBase { }
    public class ExponentialEase : EasingFunctionBase { }

    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject m_Target;
        internal string m_TargetName;
        internal PropertyPath m_TargetProperty;

        public Duration Duration { get; set; }
        public FillBehavior FillBehavior { get; set; }
        public bool AutoReverse { get; set; }
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }
    }

    public sealed class TimelineCollection : Collection<Timeline> { }

    // Begin applies each animation's end value (its To; its From when it reverses) at once and raises
    // Completed from the queue; Stop puts back the values it found.
    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        private readonly List<Tuple<object, PropertyPath, object>> m_Applied = new List<Tuple<object, PropertyPath, object>>();
        private ClockState m_State = ClockState.Stopped;
        private int m_iRun;
        private bool m_bPending;

        public TimelineCollection Children { get; } = new TimelineCollection();
        public event EventHandler Completed;

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.m_Target = target; }
        public static void SetTargetName(Timeline element, string name) { element.m_TargetName = name; }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.m_TargetProperty = path; }

        public void Begin()
        {
            m_Applied.Clear();
            // Only DoubleAnimation children take effect, so a nested Storyboard is skipped. The
            // platform runs a child storyboard along with its siblings.
            foreach (DoubleAnimation anim in Children.OfType<DoubleAnimation>())
            {
                object target = anim.m_Target ?? m_Target ?? ResolveName(anim.m_TargetName ?? m_TargetName);
                PropertyPath path = anim.m_TargetProperty ?? m_TargetProperty;
                if (target == null || path == null) throw new InvalidOperationException("Cannot resolve the target of an animation.");
                double old = Convert.ToDouble(path.GetValue(target), CultureInfo.InvariantCulture);
                double end = anim.AutoReverse ? (anim.From ?? old) : (anim.To ?? old + (anim.By ?? 0));
                path.SetValue(target, end);
                m_Applied.Add(Tuple.Create(target, path, (object)old));
            }
            m_State = ClockState.Active;
            int run = ++m_iRun;
            if (!m_bPending) DispatcherSynchronizationContext.Begin();
            m_bPending = true;
            var timer = new DispatcherTimer { Interval = Length() };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                if (run != m_iRun || m_State == ClockState.Stopped) return;
                EndPending();
                if (FillBehavior == FillBehavior.Stop) Stop(); else m_State = ClockState.Filling;
                if (Completed != null) Completed(this, EventArgs.Empty);
            };
            timer.Start();
        }

        // Completed comes after the storyboard's time, as on the phone.
        private TimeSpan Length()
        {
            if (Duration.HasTimeSpan) return (BeginTime ?? TimeSpan.Zero) + Duration.TimeSpan;
            TimeSpan longest = Children.Select(c => (c.BeginTime ?? TimeSpan.Zero)
                + TimeSpan.FromTicks((c.Duration.HasTimeSpan ? c.Duration.TimeSpan.Ticks : 0) * (c.AutoReverse ? 2 : 1))).DefaultIfEmpty(TimeSpan.Zero).Max();
            return (BeginTime ?? TimeSpan.Zero) + longest;
        }

        private void EndPending()
        {
            if (m_bPending) DispatcherSynchronizationContext.End();
            m_bPending = false;
        }

        public void Stop()
        {
            EndPending();
            if (m_State == ClockState.Stopped) return;
            foreach (var applied in m_Applied) applied.Item2.SetValue(applied.Item1, applied.Item3);
            m_Applied.Clear();
            m_State = ClockState.Stopped;
        }

        public void SkipToFill()
        {
            if (m_State == ClockState.Active) m_State = ClockState.Filling;
        }

        public ClockState GetCurrentState() { return m_State; }

        private object ResolveName(string name)
        {
            return name != null && m_XamlScope != null ? m_XamlScope.Find(name) : null;
        }
    }
}
