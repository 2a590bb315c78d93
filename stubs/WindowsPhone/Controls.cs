// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): System.Windows.Controls.
// Headless controls with the properties and events that the app's code and XAML use.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement m_Owner;
        internal UIElementCollection(UIElement owner) { m_Owner = owner; }

        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); UIElement.Attach(m_Owner, item); }
        protected override void RemoveItem(int index) { UIElement item = this[index]; base.RemoveItem(index); UIElement.Detach(item); }
        protected override void SetItem(int index, UIElement item) { UIElement.Detach(this[index]); base.SetItem(index, item); UIElement.Attach(m_Owner, item); }
        protected override void ClearItems() { List<UIElement> items = this.ToList(); base.ClearItems(); foreach (UIElement item in items) UIElement.Detach(item); }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        protected Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Children; } }
    }

    public class RowDefinition : DependencyObject { public GridLength Height { get; set; } }
    public class ColumnDefinition : DependencyObject { public GridLength Width { get; set; } }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new Collection<ColumnDefinition>();

        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
        public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel { }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement m_Child;
        public UIElement Child
        {
            get { return m_Child; }
            set { UIElement.Detach(m_Child); m_Child = value; UIElement.Attach(this, value); }
        }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return m_Child != null ? new[] { m_Child } : Enumerable.Empty<UIElement>(); } }
    }

    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public bool IsEnabled { get; set; } = true;
        /// <summary>
        /// Always returns true and moves no focus, unlike the platform, whose Focus returns false
        /// when the control cannot take focus.
        /// </summary>
        public bool Focus() { return true; }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object m_Content;
        internal UIElement m_TemplateRoot;   // the ItemTemplate's tree when the control is an item container

        public object Content
        {
            get { return m_Content; }
            set
            {
                UIElement.Detach(m_Content as UIElement);
                m_Content = value;
                UIElement.Attach(this, value as UIElement);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                if (m_Content is UIElement) yield return (UIElement)m_Content;
                if (m_TemplateRoot != null) yield return m_TemplateRoot;
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        private UIElement m_Content;
        public UIElement Content
        {
            get { return m_Content; }
            set { UIElement.Detach(m_Content); m_Content = value; UIElement.Attach(this, value); }
        }
        internal override IEnumerable<UIElement> VisualChildren { get { return m_Content != null ? new[] { m_Content } : Enumerable.Empty<UIElement>(); } }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; } = new NavigationContext(null);

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public Thickness Padding { get; set; }
    }

    public class TextBox : Control
    {
        private string m_Text = string.Empty;
        public string Text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; SelectionStart = Math.Min(SelectionStart, m_Text.Length); }
        }
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class ListBoxItem : ContentControl
    {
        public bool IsSelected { get; internal set; }

        internal override void OnTapped()
        {
            Selector owner = m_Parent as Selector;
            if (owner != null) owner.SelectedIndex = owner.Containers.IndexOf(this);
        }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// Does nothing here, unlike the platform, which scrolls the list until the item is in
        /// view.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList AddedItems { get; }
        public IList RemovedItems { get; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    // Items added directly; when ItemsSource is set, the items are the source's.
    public sealed class ItemCollection : Collection<object>
    {
        private readonly ItemsControl m_Owner;
        internal ItemCollection(ItemsControl owner) { m_Owner = owner; }
        protected override void InsertItem(int index, object item) { base.InsertItem(index, item); m_Owner.RefreshContainers(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); m_Owner.RefreshContainers(); }
        protected override void SetItem(int index, object item) { base.SetItem(index, item); m_Owner.RefreshContainers(); }
        protected override void ClearItems() { base.ClearItems(); m_Owner.RefreshContainers(); }
    }

    public sealed class ItemContainerGenerator
    {
        private readonly ItemsControl m_Owner;
        internal ItemContainerGenerator(ItemsControl owner) { m_Owner = owner; }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < m_Owner.Containers.Count ? m_Owner.Containers[index] : null;
        }

        public DependencyObject ContainerFromItem(object item)
        {
            return ContainerFromIndex(m_Owner.CurrentItems.IndexOf(item));
        }
    }

    // One ListBoxItem container per item: Content = the item, with the ItemTemplate's tree (DataContext = the item).
    public class ItemsControl : Control
    {
        private IEnumerable m_ItemsSource;
        private readonly Dictionary<object, ListBoxItem> m_Reuse = new Dictionary<object, ListBoxItem>();
        internal List<object> CurrentItems = new List<object>();
        internal List<ListBoxItem> Containers = new List<ListBoxItem>();

        public ItemsControl()
        {
            Items = new ItemCollection(this);
            ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        public ItemCollection Items { get; }
        public ItemContainerGenerator ItemContainerGenerator { get; }
        public DataTemplate ItemTemplate { get; set; }

        /// <summary>
        /// Setting a source while Items has entries is accepted here, and so is adding to Items
        /// while a source is set. Items are then ignored until the source is cleared. The platform
        /// throws InvalidOperationException in both cases.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return m_ItemsSource; }
            set
            {
                if (m_ItemsSource is INotifyCollectionChanged) ((INotifyCollectionChanged)m_ItemsSource).CollectionChanged -= OnSourceChanged;
                m_ItemsSource = value;
                if (m_ItemsSource is INotifyCollectionChanged) ((INotifyCollectionChanged)m_ItemsSource).CollectionChanged += OnSourceChanged;
                RefreshContainers();
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e) { RefreshContainers(); }

        internal override IEnumerable<UIElement> VisualChildren { get { return Containers.ToList(); } }

        internal void RefreshContainers()
        {
            List<object> items = m_ItemsSource != null ? m_ItemsSource.Cast<object>().ToList() : Items.ToList();
            var containers = new List<ListBoxItem>();
            foreach (object item in items)
            {
                ListBoxItem container = item as ListBoxItem;
                if (container == null && (item == null || !m_Reuse.TryGetValue(item, out container)))
                {
                    // Every ItemsControl gets ListBoxItem containers here, not only a ListBox. The
                    // platform's plain ItemsControl wraps each item in a ContentPresenter instead.
                    container = new ListBoxItem();
                    if (ItemTemplate != null && !(item is UIElement))
                    {
                        container.m_TemplateRoot = ItemTemplate.LoadContent() as UIElement;
                        container.DataContext = item;
                        container.Content = item;
                        UIElement.Attach(container, container.m_TemplateRoot);
                    }
                    else
                    {
                        container.DataContext = item;
                        container.Content = item;
                    }
                }
                containers.Add(container);
            }
            foreach (ListBoxItem old in Containers.Where(c => !containers.Contains(c)).ToList()) UIElement.Detach(old);
            List<ListBoxItem> added = containers.Where(c => !Containers.Contains(c)).ToList();
            CurrentItems = items;
            Containers = containers;
            m_Reuse.Clear();
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null && !(items[i] is ListBoxItem)) m_Reuse[items[i]] = containers[i];
            foreach (ListBoxItem c in added) UIElement.Attach(this, c);
            OnItemsRefreshed();
        }

        internal virtual void OnItemsRefreshed() { }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }

    public sealed class Image : FrameworkElement
    {
        private ImageSource m_Source;

        public Stretch Stretch { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        // When the bitmap's content is known, the image raises ImageOpened or ImageFailed from the queue.
        public ImageSource Source
        {
            get { return m_Source; }
            set
            {
                m_Source = value;
                var bitmap = value as System.Windows.Media.Imaging.BitmapSource;
                if (bitmap != null) bitmap.WhenKnown(() => Dispatcher.BeginInvoke(() =>
                {
                    if (m_Source != bitmap) return;
                    if (bitmap.m_bOpened) { if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs { OriginalSource = this }); }
                    else if (ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs(new Exception("AG_E_NETWORK_ERROR")) { OriginalSource = this });
                }));
            }
        }
    }

    // Plays nothing: opening a source reads it; unreadable raises MediaFailed, readable raises MediaOpened and
    // plays. It decodes nothing, so there is no video size, and only a RIFF/WAVE file has a length (its data
    // chunk's size over the byte rate in its fmt chunk): then NaturalDuration has it and CanSeek is true; every
    // other file has no duration and no seeking. While playing, Position moves on with the clock; when it
    // reaches the length, the state becomes Paused and MediaEnded is raised.
    public sealed class MediaElement : FrameworkElement
    {
        private Uri m_Source;
        private MediaElementState m_State = MediaElementState.Closed;
        private int m_iOpen;
        private bool m_bOpened;
        private TimeSpan? m_Length;
        private TimeSpan m_Position;
        private DateTime m_PositionTime;      // when m_Position was taken; the clock runs from there while playing
        private DispatcherTimer m_EndTimer;

        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get { return m_State; } }
        public Duration NaturalDuration { get { return m_Length.HasValue ? new Duration(m_Length.Value) : Duration.Automatic; } }
        public int NaturalVideoWidth { get { return 0; } }
        public int NaturalVideoHeight { get { return 0; } }
        public bool CanSeek { get { return m_Length.HasValue; } }

        public TimeSpan Position
        {
            get { return Clamp(m_State == MediaElementState.Playing ? m_Position + (DateTime.UtcNow - m_PositionTime) : m_Position); }
            set { m_Position = Clamp(value); m_PositionTime = DateTime.UtcNow; WatchEnd(); }
        }

        private TimeSpan Clamp(TimeSpan position)
        {
            if (position < TimeSpan.Zero) return TimeSpan.Zero;
            return m_Length.HasValue && position > m_Length.Value ? m_Length.Value : position;
        }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event RoutedEventHandler CurrentStateChanged;

        public Uri Source
        {
            get { return m_Source; }
            set
            {
                m_Source = value;
                if (value == null) { Close(); return; }
                int open = Open();
                Fetch.Start(value, bytes => Dispatcher.BeginInvoke(() => Opened(open, bytes)));
            }
        }

        public void SetSource(Stream stream)
        {
            m_Source = null;
            int open = Open();
            byte[] bytes;
            try { using (stream) using (var ms = new MemoryStream()) { stream.CopyTo(ms); bytes = ms.ToArray(); } }
            catch { bytes = null; }
            Dispatcher.BeginInvoke(() => Opened(open, bytes));
        }

        private int Open()
        {
            m_bOpened = false;
            m_Length = null;
            Position = TimeSpan.Zero;
            SetState(MediaElementState.Opening);
            return ++m_iOpen;
        }

        private void Opened(int open, byte[] bytes)
        {
            if (open != m_iOpen) return;
            if (bytes == null || bytes.Length == 0)
            {
                SetState(MediaElementState.Closed);
                if (MediaFailed != null) MediaFailed(this, new ExceptionRoutedEventArgs(new Exception("AG_E_NETWORK_ERROR")) { OriginalSource = this });
                return;
            }
            m_bOpened = true;
            m_Length = WaveLength(bytes);
            if (MediaOpened != null) MediaOpened(this, new RoutedEventArgs { OriginalSource = this });
            SetState(AutoPlay ? MediaElementState.Playing : MediaElementState.Paused);
        }

        // A RIFF/WAVE file's length: the size of its data chunk over the byte rate in its fmt chunk; else none.
        private static TimeSpan? WaveLength(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;
            uint byteRate = 0;
            for (long i = 12; i + 8 <= bytes.Length; i += 8 + ((BitConverter.ToUInt32(bytes, (int)i + 4) + 1L) & ~1L))
            {
                string chunk = Encoding.ASCII.GetString(bytes, (int)i, 4);
                if (chunk == "fmt " && i + 20 <= bytes.Length) byteRate = BitConverter.ToUInt32(bytes, (int)i + 16);
                if (chunk == "data" && byteRate > 0) return TimeSpan.FromSeconds((double)BitConverter.ToUInt32(bytes, (int)i + 4) / byteRate);
            }
            return null;
        }

        private void Close() { ++m_iOpen; m_bOpened = false; SetState(MediaElementState.Closed); }

        public void Play() { if (m_bOpened) SetState(MediaElementState.Playing); }
        public void Pause() { if (m_bOpened) SetState(MediaElementState.Paused); }
        public void Stop() { if (m_bOpened) { SetState(MediaElementState.Stopped); Position = TimeSpan.Zero; } }

        private void SetState(MediaElementState state)
        {
            if (m_State == state) return;
            m_Position = Position;                // the clock stops, or starts, here
            m_PositionTime = DateTime.UtcNow;
            m_State = state;
            WatchEnd();
            Dispatcher.BeginInvoke(() => { if (CurrentStateChanged != null) CurrentStateChanged(this, new RoutedEventArgs { OriginalSource = this }); });
        }

        // While playing a file with a length, a timer on the UI queue ends it when Position reaches the length.
        private void WatchEnd()
        {
            if (m_EndTimer == null)
            {
                m_EndTimer = new DispatcherTimer();
                m_EndTimer.Tick += (s, e) =>
                {
                    SetState(MediaElementState.Paused);
                    m_Position = m_Length.Value;
                    Dispatcher.BeginInvoke(() => { if (MediaEnded != null) MediaEnded(this, new RoutedEventArgs { OriginalSource = this }); });
                };
            }
            m_EndTimer.Stop();
            if (m_State != MediaElementState.Playing || !m_Length.HasValue) return;
            m_EndTimer.Interval = m_Length.Value - Position;
            m_EndTimer.Start();
        }
    }

    public class Frame : ContentControl { }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal override void OnTapped() { OnClick(); }

        internal virtual void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;

        internal override void OnClick()
        {
            IsChecked = !(IsChecked ?? false);
            base.OnClick();
        }
    }

    public abstract class RangeBase : Control
    {
        /// <summary>
        /// Value is stored exactly as given, with no Minimum, no Maximum and no ValueChanged event.
        /// The platform coerces Value into its Minimum to Maximum range.
        /// </summary>
        public double Value { get; set; }
    }

    public class Selector : ItemsControl
    {
        private int m_iSelectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return m_iSelectedIndex; }
            set
            {
                if (value < -1 || value >= CurrentItems.Count) throw new ArgumentOutOfRangeException("value");
                if (value == m_iSelectedIndex) return;
                object old = SelectedItem;
                m_iSelectedIndex = value;
                for (int i = 0; i < Containers.Count; i++) Containers[i].IsSelected = i == value;
                OnSelected();
                if (SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs(old != null ? new[] { old } : new object[0],
                        value >= 0 ? new[] { SelectedItem } : new object[0]) { OriginalSource = this });
            }
        }

        public object SelectedItem
        {
            get { return m_iSelectedIndex >= 0 && m_iSelectedIndex < CurrentItems.Count ? CurrentItems[m_iSelectedIndex] : null; }
            set { SelectedIndex = CurrentItems.IndexOf(value); }
        }

        internal virtual void OnSelected() { }

        internal override void OnItemsRefreshed()
        {
            if (m_iSelectedIndex >= CurrentItems.Count) SelectedIndex = -1;
        }
    }
}
