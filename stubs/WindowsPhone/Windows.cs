// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): the System.Windows core.
// Headless: it draws nothing. It keeps the element tree, properties, resources, bindings and the plain
// layout model (see Layout) that the app's code reads.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace System.Windows
{
    /// <summary>
    /// Imitates the core System.Windows types of Silverlight for Windows Phone for code that runs
    /// without a screen. Dependency values sit in a per-object dictionary, and elements link to
    /// their parents through UIElement.Attach and Detach. Sizes and positions are computed by
    /// Layout each time they are read, not by a measure and arrange pass. Resource lookups, data
    /// bindings and the message box do only what the app reads, and OK/Cancel boxes take their
    /// answers from the emulator's queue.
    /// </summary>
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextTrimming { None, WordEllipsis }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel, Yes, No }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y); }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
    }

    public struct Duration
    {
        private TimeSpan? m_Span;
        public Duration(TimeSpan timeSpan) { m_Span = timeSpan; }
        public bool HasTimeSpan { get { return m_Span.HasValue; } }
        public TimeSpan TimeSpan { get { if (!m_Span.HasValue) throw new InvalidOperationException("The Duration has no TimeSpan."); return m_Span.Value; } }
        public static Duration Automatic { get { return new Duration(); } }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
        public static bool operator ==(Duration a, Duration b) { return a.m_Span == b.m_Span; }
        public static bool operator !=(Duration a, Duration b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Duration && this == (Duration)obj; }
        public override int GetHashCode() { return m_Span.GetHashCode(); }
    }

    public class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public PropertyPath(DependencyProperty property) { Property = property; Path = property.Name; }
        public string Path { get; }
        internal DependencyProperty Property { get; }

        internal object GetValue(object target)
        {
            if (Property != null) return ((DependencyObject)target).GetValue(Property);
            return ClrProperty(target).GetValue(target);
        }

        internal void SetValue(object target, object value)
        {
            if (Property != null) { ((DependencyObject)target).SetValue(Property, value); return; }
            PropertyInfo p = ClrProperty(target);
            p.SetValue(target, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, CultureInfo.InvariantCulture));
        }

        // "(UIElement.Opacity)" and "Opacity" both name the property Opacity of the target.
        private PropertyInfo ClrProperty(object target)
        {
            // A dotted chain such as "(UIElement.RenderTransform).(TranslateTransform.X)" resolves
            // only its last name, on the target itself, unlike Silverlight, which walks each step
            // of the path.
            string name = Path.Trim('(', ')');
            name = name.Substring(name.LastIndexOf('.') + 1);
            return XamlLoader.FindProperty(target.GetType(), name) ?? throw new InvalidOperationException("No property " + Path + " on " + target.GetType().Name);
        }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        internal object DefaultValue { get; }
    }

    public sealed class DependencyProperty
    {
        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name; PropertyType = propertyType; OwnerType = ownerType; Metadata = metadata;
        }
        internal string Name { get; }
        internal Type PropertyType { get; }
        internal Type OwnerType { get; }
        internal PropertyMetadata Metadata { get; }

        internal object DefaultValue
        {
            get
            {
                if (Metadata != null && Metadata.DefaultValue != null) return Metadata.DefaultValue;
                return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
            }
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, typeMetadata);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return new DependencyProperty(name, propertyType, ownerType, defaultMetadata);
        }
    }

    public class DependencyObject
    {
        private Dictionary<DependencyProperty, object> m_Values;
        internal NameScope m_XamlScope;     // the XAML namescope this object was created in
        internal NameScope m_OwnScope;      // the namescope this object owns as the root of a XAML document
        private readonly Dispatcher m_Dispatcher = Dispatcher.UI;

        public Dispatcher Dispatcher { get { return m_Dispatcher; } }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (m_Values != null && m_Values.TryGetValue(dp, out value)) return value;
            return dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            // A value of another type is converted with Convert.ChangeType here, unlike
            // Silverlight, which rejects it with an ArgumentException; no property-changed
            // callback runs after a set.
            if (value != null && !dp.PropertyType.IsInstanceOfType(value))
                value = Convert.ChangeType(value, Nullable.GetUnderlyingType(dp.PropertyType) ?? dp.PropertyType, CultureInfo.InvariantCulture);
            if (m_Values == null) m_Values = new Dictionary<DependencyProperty, object>();
            m_Values[dp] = value;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(Exception error) { ErrorException = error; }
        public Exception ErrorException { get; }
    }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size newSize) { NewSize = newSize; }
        public Size NewSize { get; }
        public Size PreviousSize { get; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class UIElement : DependencyObject
    {
        internal UIElement m_Parent;
        internal bool m_bLoaded;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// Empty here, because Layout computes sizes whenever they are read, whereas Silverlight
        /// runs a measure and arrange pass.
        /// </summary>
        public void UpdateLayout() { }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            // Only layout offsets count here; RenderTransform is left out, unlike Silverlight,
            // whose returned transform includes render transforms.
            Point a = Layout.RootPosition(this), b = visual == null ? new Point() : Layout.RootPosition(visual);
            return new TranslateTransform { X = a.X - b.X, Y = a.Y - b.Y };
        }

        internal virtual IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }

        // What a tap does to the element itself (a button clicks, a list item is selected...).
        internal virtual void OnTapped() { }

        // Routed events bubble from the source to the parents until handled.
        internal static void RaiseMouseLeftButtonDown(UIElement source, MouseButtonEventArgs e)
        {
            e.OriginalSource = source;
            for (UIElement el = source; el != null && !e.Handled; el = el.m_Parent)
                if (el.MouseLeftButtonDown != null) el.MouseLeftButtonDown(el, e);
        }

        internal static void RaiseManipulation(UIElement source, ManipulationStartedEventArgs started, ManipulationDeltaEventArgs delta, ManipulationCompletedEventArgs completed)
        {
            // The three manipulation phases are raised back to back with a single delta, whereas a
            // real gesture spreads them over time with many deltas.
            started.OriginalSource = delta.OriginalSource = completed.OriginalSource = source;
            for (UIElement el = source; el != null && !started.Handled; el = el.m_Parent)
                if (el.ManipulationStarted != null) el.ManipulationStarted(el, started);
            for (UIElement el = source; el != null && !delta.Handled; el = el.m_Parent)
                if (el.ManipulationDelta != null) el.ManipulationDelta(el, delta);
            for (UIElement el = source; el != null && !completed.Handled; el = el.m_Parent)
                if (el.ManipulationCompleted != null) el.ManipulationCompleted(el, completed);
        }

        // Tree maintenance: parents, inherited DataContext, and Loaded/SizeChanged when joining the page shown.
        internal static void Attach(UIElement parent, UIElement child)
        {
            if (child == null) return;
            child.m_Parent = parent;
            BindingSlot.RefreshTree(child);
            if (parent != null && parent.m_bLoaded) RaiseLoaded(child);
        }

        internal static void Detach(UIElement child)
        {
            if (child == null) return;
            child.m_Parent = null;
            // Only the loaded flags are cleared, and no Unloaded event is raised, unlike
            // Silverlight, which raises Unloaded when an element leaves the tree.
            foreach (UIElement el in Descendants(child)) el.m_bLoaded = false;
        }

        internal static void RaiseLoaded(UIElement root)
        {
            foreach (UIElement el in Descendants(root).ToList())
            {
                if (el.m_bLoaded) continue;
                el.m_bLoaded = true;
                FrameworkElement fe = el as FrameworkElement;
                if (fe == null) continue;
                fe.RaiseLoaded();
            }
        }

        internal static IEnumerable<UIElement> Descendants(UIElement root)
        {
            yield return root;
            foreach (UIElement child in root.VisualChildren.ToList())
                foreach (UIElement el in Descendants(child))
                    yield return el;
        }
    }

    public class FrameworkElement : UIElement
    {
        private object m_DataContext;
        private bool m_bDataContextSet;
        private ResourceDictionary m_Resources;
        internal List<BindingSlot> m_Bindings;

        public string Name { get; set; }
        public object Tag { get; set; }
        public Style Style { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double ActualWidth { get { return Layout.Width(this); } }
        public double ActualHeight { get { return Layout.Height(this); } }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public DependencyObject Parent { get { return m_Parent; } }

        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;

        internal void RaiseLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
            if (SizeChanged != null) SizeChanged(this, new SizeChangedEventArgs(new Size(ActualWidth, ActualHeight)) { OriginalSource = this });
        }

        public object DataContext
        {
            get
            {
                if (m_bDataContextSet) return m_DataContext;
                FrameworkElement parent = m_Parent as FrameworkElement;
                return parent != null ? parent.DataContext : null;
            }
            set
            {
                m_DataContext = value;
                m_bDataContextSet = true;
                BindingSlot.RefreshTree(this);
            }
        }

        public ResourceDictionary Resources
        {
            get { return m_Resources ?? (m_Resources = new ResourceDictionary { m_Owner = this }); }
            set { m_Resources = value; if (value != null) value.m_Owner = this; }
        }

        internal bool HasResources { get { return m_Resources != null; } }

        // Names from the XAML namescope this element belongs to, then elements of that subtree whose Name was set in code.
        public object FindName(string name)
        {
            UIElement owner = this;
            for (UIElement el = this; el != null; el = el.m_Parent)
                if (el.m_OwnScope != null) { owner = el; break; }
            object found = owner.m_OwnScope != null ? owner.m_OwnScope.Find(name) : null;
            return found ?? Descendants(owner).OfType<FrameworkElement>().FirstOrDefault(fe => fe.Name == name);
        }

        internal void SetXamlBinding(PropertyInfo property, Binding binding)
        {
            if (m_Bindings == null) m_Bindings = new List<BindingSlot>();
            var slot = new BindingSlot(property, binding);
            m_Bindings.Add(slot);
            slot.Update(this);
        }
    }

    public class Style
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
    }

    public class DataTemplate : DependencyObject
    {
        internal System.Xml.Linq.XElement m_Content;
        internal object m_Context;

        public DependencyObject LoadContent()
        {
            return m_Content == null ? null : (DependencyObject)XamlLoader.LoadTemplate(m_Content, m_Context);
        }
    }

    // Resource lookup: the dictionary itself, the owner's parents, the application's resources, then the phone theme.
    public class ResourceDictionary : DependencyObject
    {
        private readonly Dictionary<object, object> m_Items = new Dictionary<object, object>();
        internal FrameworkElement m_Owner;

        public void Add(object key, object value) { m_Items[key] = value; }
        public bool Contains(object key) { return m_Items.ContainsKey(key); }
        public void Remove(object key) { m_Items.Remove(key); }
        public int Count { get { return m_Items.Count; } }

        public object this[object key]
        {
            get
            {
                // On a miss, this lookup goes on to the owner's parents, the application and the
                // theme, whereas Silverlight's indexer looks only in the dictionary itself; that
                // wider search belongs to StaticResource lookup in XAML.
                object value;
                if (m_Items.TryGetValue(key, out value)) return value;
                for (UIElement el = m_Owner != null ? m_Owner.m_Parent : null; el != null; el = el.m_Parent)
                {
                    FrameworkElement fe = el as FrameworkElement;
                    if (fe != null && fe.HasResources && fe.Resources.m_Items.TryGetValue(key, out value)) return value;
                }
                Application app = Application.Current;
                if (app != null && app.Resources != this && app.Resources.m_Items.TryGetValue(key, out value)) return value;
                return Theme.Find(key as string);
            }
            set { m_Items[key] = value; }
        }
    }

    // The phone theme's resources that the app's code and XAML name (dark theme, blue accent).
    internal static class Theme
    {
        /// <summary>
        /// Each theme style here is an empty Style with only a TargetType, so applying one changes
        /// nothing, unlike the phone's theme styles, which set fonts and colours.
        /// </summary>
        private static readonly Dictionary<string, object> s_Items = new Dictionary<string, object>
        {
            { "PhoneAccentBrush", new SolidColorBrush(Color.FromArgb(255, 27, 161, 226)) },
            { "PhoneForegroundBrush", new SolidColorBrush(Colors.White) },
            { "PhoneBackgroundBrush", new SolidColorBrush(Colors.Black) },
            { "PhoneSubtleBrush", new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)) },
            { "PhoneChromeBrush", new SolidColorBrush(Color.FromArgb(255, 31, 31, 31)) },
            { "PhoneSemitransparentBrush", new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)) },
            { "PhoneTextBoxSelectionForegroundBrush", new SolidColorBrush(Colors.White) },
            { "PhoneFontFamilyNormal", new FontFamily("Segoe WP") },
            { "PhoneFontSizeSmall", 18.667 },
            { "PhoneFontSizeNormal", 20.0 },
            { "PhoneFontSizeMedium", 22.667 },
            { "PhoneFontSizeLarge", 32.0 },
            { "PhoneTextNormalStyle", new Style(typeof(TextBlock)) },
            { "PhoneTextSubtleStyle", new Style(typeof(TextBlock)) },
            { "PhoneTextAccentStyle", new Style(typeof(TextBlock)) },
            { "PhoneTextSmallStyle", new Style(typeof(TextBlock)) },
            { "PhoneTextLargeStyle", new Style(typeof(TextBlock)) },
            { "PhoneTextTitle1Style", new Style(typeof(TextBlock)) },
            { "PhoneTextTitle2Style", new Style(typeof(TextBlock)) },
            { "PhoneTextHugeStyle", new Style(typeof(TextBlock)) },
        };

        internal static object Find(string key)
        {
            object value;
            return key != null && s_Items.TryGetValue(key, out value) ? value : null;
        }
    }

    // The layout model: a 480x800 portrait frame; an element is its Width/Height if set, else its parent's (less
    // margins and padding) when it stretches, else the size of its content: a TextBlock is as wide as its text
    // (a fixed width per character) and one line high, a StackPanel is the sum of its children along its
    // orientation, list items stack at a fixed height. RenderTransforms are visual only and ignored.
    internal static class Layout
    {
        internal const double FrameWidth = 480, FrameHeight = 800, CharWidth = 16, LineHeight = 32, ItemHeight = 64;

        private static IEnumerable<FrameworkElement> Shown(IEnumerable<UIElement> children)
        {
            return children.OfType<FrameworkElement>().Where(c => c.Visibility == Visibility.Visible);
        }

        private static Thickness Padding(FrameworkElement e)
        {
            Border border = e as Border;
            if (border != null) return border.Padding;
            Control control = e as Control;
            return control != null ? control.Padding : new Thickness();
        }

        private static bool Stacks(FrameworkElement parent, Orientation orientation)
        {
            StackPanel stack = parent as StackPanel;
            return (stack != null && stack.Orientation == orientation) || (orientation == Orientation.Vertical && parent is ItemsControl);
        }

        // The size of the content, asked of the children only.
        private static double DesiredWidth(FrameworkElement e)
        {
            if (!double.IsNaN(e.Width)) return e.Width;
            Thickness pad = Padding(e);
            TextBlock text = e as TextBlock;
            if (text != null) return (text.Text ?? "").Length * CharWidth + pad.Left + pad.Right;
            ContentControl content = e as ContentControl;
            if (content != null && content.Content is string) return ((string)content.Content).Length * CharWidth + pad.Left + pad.Right;
            IEnumerable<double> children = Shown(e.VisualChildren).Select(c => DesiredWidth(c) + c.Margin.Left + c.Margin.Right);
            if (Stacks(e, Orientation.Horizontal)) return children.Sum() + pad.Left + pad.Right;
            return children.DefaultIfEmpty(0).Max() + pad.Left + pad.Right;
        }

        private static double DesiredHeight(FrameworkElement e)
        {
            if (!double.IsNaN(e.Height)) return e.Height;
            if (e is ListBoxItem && e.m_Parent is ItemsControl) return ItemHeight;
            Thickness pad = Padding(e);
            ContentControl content = e as ContentControl;
            if (e is TextBlock || e is TextBox || (content != null && content.m_TemplateRoot == null && !(content.Content is UIElement)))
                return LineHeight + pad.Top + pad.Bottom;
            IEnumerable<double> children = Shown(e.VisualChildren).Select(c => DesiredHeight(c) + c.Margin.Top + c.Margin.Bottom);
            if (Stacks(e, Orientation.Vertical)) return children.Sum() + pad.Top + pad.Bottom;
            return children.DefaultIfEmpty(0).Max() + pad.Top + pad.Bottom;
        }

        internal static double Width(FrameworkElement e)
        {
            if (!double.IsNaN(e.Width)) return e.Width;
            if (e is PhoneApplicationFrame) return FrameWidth;
            FrameworkElement parent = e.m_Parent as FrameworkElement;
            if (parent == null || e is TextBlock || e.HorizontalAlignment != HorizontalAlignment.Stretch || Stacks(parent, Orientation.Horizontal))
                return DesiredWidth(e);
            return Math.Max(0, Width(parent) - Padding(parent).Left - Padding(parent).Right - e.Margin.Left - e.Margin.Right);
        }

        internal static double Height(FrameworkElement e)
        {
            if (!double.IsNaN(e.Height)) return e.Height;
            if (e is PhoneApplicationFrame) return FrameHeight;
            FrameworkElement parent = e.m_Parent as FrameworkElement;
            if (parent == null || e is TextBlock || e.VerticalAlignment != VerticalAlignment.Stretch || Stacks(parent, Orientation.Vertical))
                return DesiredHeight(e);
            return Math.Max(0, Height(parent) - Padding(parent).Top - Padding(parent).Bottom - e.Margin.Top - e.Margin.Bottom);
        }

        // The element's position relative to its parent.
        internal static Point Offset(UIElement el)
        {
            FrameworkElement e = el as FrameworkElement, parent = el.m_Parent as FrameworkElement;
            if (e == null || parent == null) return new Point();
            Thickness pad = Padding(parent);
            double aw = Width(parent) - pad.Left - pad.Right, ah = Height(parent) - pad.Top - pad.Bottom;
            double x = pad.Left + Align((int)e.HorizontalAlignment, aw, Width(e), e.Margin.Left, e.Margin.Right);
            double y = pad.Top + Align((int)e.VerticalAlignment, ah, Height(e), e.Margin.Top, e.Margin.Bottom);
            var before = Shown(parent.VisualChildren.TakeWhile(c => c != el));
            if (Stacks(parent, Orientation.Horizontal)) x = pad.Left + e.Margin.Left + before.Sum(c => Width(c) + c.Margin.Left + c.Margin.Right);
            if (Stacks(parent, Orientation.Vertical)) y = pad.Top + e.Margin.Top + before.Sum(c => Height(c) + c.Margin.Top + c.Margin.Bottom);
            return new Point(x, y);
        }

        // 0 Left/Top, 1 Center, 2 Right/Bottom, 3 Stretch
        private static double Align(int alignment, double available, double size, double near, double far)
        {
            if (alignment == 2) return available - size - far;
            if (alignment == 1) return (available - size + near - far) / 2;
            return near;
        }

        internal static Point RootPosition(UIElement el)
        {
            double x = 0, y = 0;
            for (; el != null; el = el.m_Parent)
            {
                Point p = Offset(el);
                x += p.X; y += p.Y;
            }
            return new Point(x, y);
        }

        internal static bool Contains(UIElement el, Point root)
        {
            FrameworkElement fe = el as FrameworkElement;
            if (fe == null) return false;
            Point p = RootPosition(el);
            return root.X >= p.X && root.Y >= p.Y && root.X < p.X + Width(fe) && root.Y < p.Y + Height(fe);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        internal ApplicationUnhandledExceptionEventArgs(Exception e) { ExceptionObject = e; }
        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; internal set; }
        public UIElement RootVisual { get; set; }
        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // An exception that no code caught: the app's handler sees it first; unhandled, it ends the app.
        internal bool RaiseUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e);
            if (UnhandledException != null) UnhandledException(this, args);
            return args.Handled;
        }

        // "/Assembly;component/path" or "/path" (the application's assembly): an embedded resource.
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            // Reads an embedded manifest resource named by the path after ";component/", whereas
            // the phone reads files packaged with the app; ContentType is always null here.
            string path = uriResource.OriginalString.TrimStart('/');
            Assembly assembly = Current != null ? Current.GetType().Assembly : null;
            int i = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                string name = path.Substring(0, i);
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
                path = path.Substring(i + ";component/".Length);
            }
            Stream stream = assembly != null ? assembly.GetManifestResourceStream(path) : null;
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            StreamResourceInfo info = GetResourceStream(resourceLocator);
            if (info == null) throw new XamlParseException("Resource not found: " + resourceLocator);
            using (var reader = new StreamReader(info.Stream))
                XamlLoader.Load(reader.ReadToEnd(), component);
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        // Writes its caption and text to the output; answers the next queued answer for an OK/Cancel box, else OK.
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // Nothing is shown and nothing blocks, unlike the phone, where Show waits for the user
            // to tap; an OK box, or an OK/Cancel box with an empty queue, always answers OK.
            MessageBoxResult answer = MessageBoxResult.OK;
            if (button == MessageBoxButton.OKCancel && WindowsPhone.Emulator.s_Answers.Count > 0)
                answer = WindowsPhone.Emulator.s_Answers.Dequeue();
            WindowsPhone.Emulator.Output.WriteLine("MessageBox: {0}{1}{2} -> {3}",
                string.IsNullOrEmpty(caption) ? "" : "[" + caption.Trim() + "] ", (messageBoxText ?? "").Trim(),
                button == MessageBoxButton.OKCancel ? " (OK/Cancel)" : "", answer);
            return answer;
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay, OneTime, TwoWay }

    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
    }

    // One {Binding Path} on one element: reads Path from the DataContext and follows INotifyPropertyChanged.
    internal sealed class BindingSlot
    {
        private readonly PropertyInfo m_Property;
        private readonly string m_Path;
        private object m_Source;
        private FrameworkElement m_Target;

        internal BindingSlot(PropertyInfo property, Binding binding)
        {
            m_Property = property;
            m_Path = binding.Path != null ? binding.Path.Path : "";
        }

        internal void Update(FrameworkElement target)
        {
            m_Target = target;
            object source = target.DataContext;
            if (!ReferenceEquals(source, m_Source))
            {
                if (m_Source is INotifyPropertyChanged) ((INotifyPropertyChanged)m_Source).PropertyChanged -= OnSourceChanged;
                m_Source = source;
                if (m_Source is INotifyPropertyChanged) ((INotifyPropertyChanged)m_Source).PropertyChanged += OnSourceChanged;
            }
            Apply();
        }

        internal static void RefreshTree(UIElement root)
        {
            foreach (FrameworkElement fe in UIElement.Descendants(root).OfType<FrameworkElement>().ToList())
                if (fe.m_Bindings != null)
                    foreach (BindingSlot slot in fe.m_Bindings) slot.Update(fe);
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == m_Path) Apply();
        }

        /// <summary>
        /// Mode is ignored, so a TwoWay binding never writes back to its source. A dotted path
        /// finds no property and gives null, where Silverlight follows each step.
        /// </summary>
        private void Apply()
        {
            object value = m_Source;
            if (m_Source != null && m_Path != "" && m_Path != ".")
            {
                PropertyInfo p = m_Source.GetType().GetProperty(m_Path);
                value = p != null ? p.GetValue(m_Source) : null;
            }
            if (value != null && !m_Property.PropertyType.IsInstanceOfType(value))
                value = m_Property.PropertyType == typeof(string) ? value.ToString()
                    : Convert.ChangeType(value, Nullable.GetUnderlyingType(m_Property.PropertyType) ?? m_Property.PropertyType, CultureInfo.InvariantCulture);
            if (value == null && m_Property.PropertyType.IsValueType) return;
            m_Property.SetValue(m_Target, value);
        }
    }

}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; ContentType = contentType; }
        public Stream Stream { get; }
        public string ContentType { get; }
    }
}
