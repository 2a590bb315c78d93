// Stand-in for the Windows Phone 7 platform (Silverlight for Windows Phone): System.Windows.Controls.
// Headless controls with the properties and events that the app's code and XAML use.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;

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
    // plays. It decodes nothing, so there is no duration and no video size.
    public sealed class MediaElement : FrameworkElement
    {
        private Uri m_Source;
        private MediaElementState m_State = MediaElementState.Closed;
        private int m_iOpen;
        private bool m_bOpened;

        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get { return m_State; } }
        public TimeSpan Position { get; set; }
        public Duration NaturalDuration { get { return Duration.Automatic; } }
        public int NaturalVideoWidth { get { return 0; } }
        public int NaturalVideoHeight { get { return 0; } }
        public bool CanSeek { get { return false; } }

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
                Fetch.Start(value, bytes => Dispatcher.BeginInvoke(() => Opened(open, bytes != null && bytes.Length > 0)));
            }
        }

        public void SetSource(Stream stream)
        {
            m_Source = null;
            int open = Open();
            bool readable;
            try { readable = stream.ReadByte() >= 0; stream.Dispose(); }
            catch { readable = false; }
            Dispatcher.BeginInvoke(() => Opened(open, readable));
        }

        private int Open()
        {
            m_bOpened = false;
            Position = TimeSpan.Zero;
            SetState(MediaElementState.Opening);
            return ++m_iOpen;
        }

        private void Opened(int open, bool readable)
        {
            if (open != m_iOpen) return;
            if (!readable)
            {
                SetState(MediaElementState.Closed);
                if (MediaFailed != null) MediaFailed(this, new ExceptionRoutedEventArgs(new Exception("AG_E_NETWORK_ERROR")) { OriginalSource = this });
                return;
            }
            m_bOpened = true;
            if (MediaOpened != null) MediaOpened(this, new RoutedEventArgs { OriginalSource = this });
            SetState(AutoPlay ? MediaElementState.Playing : MediaElementState.Paused);
        }

        private void Close() { ++m_iOpen; m_bOpened = false; SetState(MediaElementState.Closed); }

        public void Play() { if (m_bOpened) SetState(MediaElementState.Playing); }
        public void Pause() { if (m_bOpened) SetState(MediaElementState.Paused); }
        public void Stop() { if (m_bOpened) { Position = TimeSpan.Zero; SetState(MediaElementState.Stopped); } }

        private void SetState(MediaElementState state)
        {
            if (m_State == state) return;
            m_State = state;
            Dispatcher.BeginInvoke(() => { if (CurrentStateChanged != null) CurrentStateChanged(this, new RoutedEventArgs { OriginalSource = this }); });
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
