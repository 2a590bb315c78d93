// Stand-in for the Windows Phone 7 platform: the emulator that plays the phone around the app. It launches
// the app, pumps the UI queue, plays the user's touches and keys on the page shown, and the system's part
// (tombstoning, the lock screen, the photo chooser), and prints the screen as text. Used by stubs/PhoneHost
// and by the tests.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WindowsPhone
{
    public sealed class Emulator : IDisposable
    {
        private const int SettleMs = 60, TimerHorizonMs = 250, MaxPumpMs = 20000;

        internal static readonly Queue<MessageBoxResult> s_Answers = new Queue<MessageBoxResult>();
        internal static string s_PhotoFile;

        private readonly Func<Application> m_CreateApp;
        private readonly SynchronizationContext m_PrevContext = SynchronizationContext.Current;
        private List<Uri> m_Tombstone;
        private bool m_bLocked;

        // Where message boxes and the system's tasks write.
        public static TextWriter Output { get; set; } = Console.Out;

        public bool IsClosed { get; private set; }

        private Emulator(Func<Application> createApp) { m_CreateApp = createApp; }

        // new App(), Launching, then the manifest's NavigationPage.
        public static Emulator Launch(Func<Application> createApp)
        {
            s_Answers.Clear();
            s_PhotoFile = null;
            var phone = new Emulator(createApp);
            phone.Start(null);
            return phone;
        }

        private void Start(List<Uri> restoredPages)
        {
            Dispatcher.Reset(Thread.CurrentThread);
            DispatcherSynchronizationContext.Reset();
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            PhoneApplicationFrame.s_Current = null;
            PhoneApplicationService.Current = null;
            Application app = m_CreateApp();
            PhoneApplicationFrame frame = PhoneApplicationFrame.s_Current;
            PhoneApplicationService service = PhoneApplicationService.Current;
            if (frame == null || service == null) throw new InvalidOperationException("The app made no PhoneApplicationFrame or PhoneApplicationService.");
            if (restoredPages == null)
            {
                service.RaiseLaunching();
                frame.Navigate(new Uri("/" + StartPage(app), UriKind.Relative));
            }
            else
            {
                service.RaiseActivated();
                foreach (Uri uri in restoredPages.Take(restoredPages.Count - 1))
                    frame.m_BackStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(uri, null));
                frame.Dispatcher.BeginInvoke(() => frame.Show(restoredPages.Last(), NavigationMode.Back, null));
            }
            Pump();
        }

        private static string StartPage(Application app)
        {
            string folder = Path.GetDirectoryName(app.GetType().Assembly.Location);
            XElement task = XDocument.Load(Path.Combine(folder, "WMAppManifest.xml")).Descendants("DefaultTask").First();
            return task.Attribute("NavigationPage").Value;
        }

        private PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.s_Current; } }

        public PhoneApplicationPage Page
        {
            get
            {
                if (IsClosed) throw new InvalidOperationException("The app is closed.");
                if (m_Tombstone != null) throw new InvalidOperationException("The app is deactivated.");
                return (PhoneApplicationPage)Frame.Content;
            }
        }

        // ---- the UI queue ----

        // Runs the queue and the timers until the app is idle: nothing queued, no request in flight, and no
        // timer due soon.
        public void Pump() { PumpCore(null, MaxPumpMs, true); }

        public bool PumpUntil(Func<bool> condition, int timeoutMs = 10000) { return PumpCore(condition, timeoutMs, false); }

        public void Wait(int milliseconds) { PumpCore(null, milliseconds, false); }

        private bool PumpCore(Func<bool> until, int maxMs, bool stopWhenIdle)
        {
            Dispatcher d = Dispatcher.UI;
            Stopwatch sw = Stopwatch.StartNew();
            long last = 0;
            while (!IsClosed)
            {
                if (until != null && until()) return true;
                if (Step(d.RunOne)) { last = sw.ElapsedMilliseconds; continue; }
                if (Step(d.RunDueTimers)) continue;
                long now = sw.ElapsedMilliseconds;
                if (stopWhenIdle && DispatcherSynchronizationContext.Pending <= 0 && now - last >= SettleMs && d.MsToNextTimer() > TimerHorizonMs) return true;
                if (now >= maxMs) return false;
                d.m_Signal.WaitOne((int)Math.Max(1, Math.Min(10, d.MsToNextTimer())));
            }
            return until != null && until();
        }

        // An exception that the app doesn't handle ends it, as on the phone.
        private bool Step(Func<bool> step)
        {
            try { return step(); }
            catch (Exception e)
            {
                if (Application.Current != null && Application.Current.RaiseUnhandledException(e)) return true;
                IsClosed = true;
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }

        // ---- finding what to touch ----

        // An element by name in the page shown (popups included), shown ones first; else a button by its text.
        public FrameworkElement Find(string name)
        {
            FrameworkElement hidden = null;
            var queue = new Queue<UIElement>();
            queue.Enqueue(Page);
            while (queue.Count > 0)
            {
                UIElement el = queue.Dequeue();
                var fe = el as FrameworkElement;
                if (fe != null && fe.Name == name)
                {
                    if (IsShown(fe)) return fe;
                    hidden = hidden ?? fe;
                }
                foreach (UIElement child in el.VisualChildren) queue.Enqueue(child);
            }
            if (hidden != null) return hidden;
            var button = UIElement.Descendants(Page).OfType<ButtonBase>().FirstOrDefault(b => IsShown(b) && (b.Content as string ?? "").Trim() == name);
            if (button != null) return button;
            throw new ArgumentException("No element named " + name + " on the page shown.");
        }

        private static bool IsShown(UIElement el)
        {
            for (; el != null; el = el.m_Parent) if (el.Visibility != Visibility.Visible) return false;
            return true;
        }

        private UIElement Target(string name, int index)
        {
            FrameworkElement el = Find(name);
            if (index < 0) return el;
            var items = el as ItemsControl;
            if (items == null) throw new ArgumentException(name + " has no items.");
            var picker = items as ListPicker;
            if (picker != null && picker.ListPickerMode == ListPickerMode.Normal) throw new InvalidOperationException(name + " is closed: tap it to open its list.");
            if (index >= items.Containers.Count) throw new ArgumentException(name + " has " + items.Containers.Count + " items.");
            return items.Containers[index];
        }

        // A touch reaches only what is shown on the page, hit-test visible and enabled.
        private void CheckTouchable(UIElement target)
        {
            CheckUnlocked();
            UIElement el = target;
            for (; el.m_Parent != null; el = el.m_Parent)
            {
                string why = el.Visibility != Visibility.Visible ? "collapsed" : !el.IsHitTestVisible ? "not hit-test visible"
                    : el is Control && !((Control)el).IsEnabled ? "disabled" : null;
                if (why != null) throw new InvalidOperationException(Label(target) + " cannot be touched now: " + Label(el) + " is " + why + ".");
            }
            if (el != Frame) throw new InvalidOperationException(Label(target) + " is not on the page shown.");
            if (!OnScreen(target)) throw new InvalidOperationException(Label(target) + " is off the screen.");
        }

        // Whether a render transform has moved the element off the screen (the transforms are visual only).
        private static bool OnScreen(UIElement target)
        {
            double left = Layout.RootPosition(target).X;
            for (UIElement el = target; el != null; el = el.m_Parent) left += ShiftX(el);
            var fe = target as FrameworkElement;
            return fe == null || (left < Layout.FrameWidth && left + fe.ActualWidth > 0);
        }

        private static double ShiftX(UIElement el)
        {
            var translate = el.RenderTransform as TranslateTransform;
            var composite = el.RenderTransform as CompositeTransform;
            return translate != null ? translate.X : composite != null ? composite.TranslateX : 0;
        }

        private static string Label(UIElement el)
        {
            var fe = el as FrameworkElement;
            return fe != null && !string.IsNullOrEmpty(fe.Name) ? fe.Name : el.GetType().Name;
        }

        private static Point PointIn(UIElement el, double fx)
        {
            var fe = (FrameworkElement)el;
            Point p = Layout.RootPosition(el);
            return new Point(p.X + fe.ActualWidth * fx, p.Y + fe.ActualHeight / 2);
        }

        // ---- the user's input ----

        // Taps an element (its middle, or its right half) or a list item (its left half, or its right half);
        // a web browser's INDEX is the index of a link on its page.
        public void Tap(string name, int index = -1, bool right = false)
        {
            var browser = Find(name) as WebBrowser;
            if (browser != null && index >= 0)
            {
                CheckTouchable(browser);
                browser.FollowLink(index);
                Pump();
                return;
            }
            UIElement target = Target(name, index);
            CheckTouchable(target);
            Point root = PointIn(target, right ? 0.75 : index >= 0 ? 0.25 : 0.5);
            UIElement.RaiseMouseLeftButtonDown(target, new MouseButtonEventArgs(root));
            target.OnTapped();
            GestureService.Raise(target, "Tap", new Microsoft.Phone.Controls.GestureEventArgs { m_Root = root });
            Pump();
        }

        public void Hold(string name, int index = -1)
        {
            UIElement target = Target(name, index);
            CheckTouchable(target);
            Point root = PointIn(target, index >= 0 ? 0.25 : 0.5);
            UIElement.RaiseMouseLeftButtonDown(target, new MouseButtonEventArgs(root));
            GestureService.Raise(target, "Hold", new Microsoft.Phone.Controls.GestureEventArgs { m_Root = root });
            Pump();
        }

        // A horizontal swipe of dx pixels from the element's middle, ending with a flick in its direction.
        public void Swipe(string name, double dx)
        {
            var target = Find(name);
            CheckTouchable(target);
            Point from = new Point(target.ActualWidth / 2, target.ActualHeight / 2), to = new Point(from.X + dx, from.Y);
            var moved = new ManipulationDelta(new Point(dx, 0));
            UIElement.RaiseManipulation(target, new ManipulationStartedEventArgs(from), new ManipulationDeltaEventArgs(to, moved),
                new ManipulationCompletedEventArgs(to, moved, new ManipulationVelocities(new Point(dx, 0))));
            Pump();
        }

        // A toolkit gesture on the element: Tap, Hold, GestureBegin, DragDelta H V, DragCompleted H V, Flick VX VY,
        // PinchStarted [DISTANCE], PinchDelta RATIO.
        public void Gesture(string name, string gesture, params double[] args)
        {
            var target = Find(name);
            CheckTouchable(target);
            Func<int, double> arg = i => i < args.Length ? args[i] : 0;
            Microsoft.Phone.Controls.GestureEventArgs e;
            switch (gesture)
            {
                case "DragDelta": e = new DragDeltaGestureEventArgs { HorizontalChange = arg(0), VerticalChange = arg(1) }; break;
                case "DragCompleted": e = new DragCompletedGestureEventArgs { HorizontalChange = arg(0), VerticalChange = arg(1) }; break;
                case "Flick": e = new FlickGestureEventArgs { HorizontalVelocity = arg(0), VerticalVelocity = arg(1) }; break;
                case "PinchStarted": e = new PinchStartedGestureEventArgs { Distance = arg(0) }; break;
                case "PinchDelta": e = new PinchGestureEventArgs { DistanceRatio = arg(0) }; break;
                default: e = new Microsoft.Phone.Controls.GestureEventArgs(); break;
            }
            e.m_Root = PointIn(target, 0.5);
            GestureService.Raise(target, gesture, e);
            Pump();
        }

        public void Click(string name)
        {
            var button = Find(name) as ButtonBase;
            if (button == null) throw new ArgumentException(name + " is no button.");
            CheckTouchable(button);
            button.OnClick();
            Pump();
        }

        private void CheckUnlocked()
        {
            if (m_bLocked) throw new InvalidOperationException("The screen is locked.");
        }

        private IApplicationBar ShownAppBar()
        {
            CheckUnlocked();
            IApplicationBar bar = Page.ApplicationBar;
            if (bar == null || !bar.IsVisible) throw new InvalidOperationException("No application bar is shown.");
            return bar;
        }

        public void AppBar(int index)
        {
            var button = (ApplicationBarMenuItem)ShownAppBar().Buttons[index];
            if (!button.IsEnabled) throw new InvalidOperationException("The app bar button " + button.Text.Trim() + " is disabled.");
            button.RaiseClick();
            Pump();
        }

        public void Menu(int index)
        {
            IApplicationBar bar = ShownAppBar();
            var item = (ApplicationBarMenuItem)bar.MenuItems[index];
            if (!bar.IsMenuEnabled || !item.IsEnabled) throw new InvalidOperationException("The menu item " + item.Text.Trim() + " is disabled.");
            item.RaiseClick();
            Pump();
        }

        public void Type(string name, string text)
        {
            var box = Find(name) as TextBox;
            if (box == null) throw new ArgumentException(name + " is no text box.");
            CheckTouchable(box);
            // The text is set in one go, with no key events; on a phone, each key typed on the
            // keyboard raises KeyDown and KeyUp.
            box.Text = text;
            box.SelectionStart = text.Length;
            Pump();
        }

        public void Select(string name, int index)
        {
            var list = Find(name) as Selector;
            if (list == null) throw new ArgumentException(name + " is no list.");
            CheckTouchable(list);
            list.SelectedIndex = index;
            Pump();
        }

        // The back key: the page may cancel it; else back to the previous page, or the app closes at the first.
        public void Back()
        {
            CheckUnlocked();
            var e = new CancelEventArgs();
            Page.OnBackKeyPress(e);
            if (!e.Cancel)
            {
                if (Frame.CanGoBack) Frame.GoBackNow();
                else { PhoneApplicationService.Current.RaiseClosing(); IsClosed = true; }
            }
            Pump();
        }

        // ---- the system's part ----

        // The answer that the next OK/Cancel message box gets (else OK).
        public static void Answer(MessageBoxResult answer) { s_Answers.Enqueue(answer); }

        // The file that the next photo chooser completes with (else it is cancelled).
        public void GivePhoto(string file) { s_PhotoFile = Path.GetFullPath(file); }

        // Tombstoning: the page is left, Deactivated, then the process ends (the app's static fields are cleared;
        // its storage stays). Activate starts a fresh App with Activated and the saved page URIs.
        public void Deactivate()
        {
            PhoneApplicationFrame frame = Frame;
            Page.OnNavigatedFrom(new NavigationEventArgs(new Uri("app://external/"), null, NavigationMode.New));
            PhoneApplicationService.Current.RaiseDeactivated();
            Pump();
            m_Tombstone = frame.m_BackStack.Select(e => e.Key).Concat(new[] { frame.m_CurrentUri }).ToList();
            EndProcess();
            m_bLocked = false;
        }

        // The app's process ends: its static fields are cleared, as a new process would find them.
        private static void EndProcess()
        {
            if (Application.Current == null) return;
            // Only fields that are neither const nor readonly are reset, and they go to their
            // type's default rather than to their initializer. A new process runs the static
            // initializers again, so here a readonly static keeps its old value, and a field
            // declared with an initial value comes back as zero or null.
            foreach (Type t in Application.Current.GetType().Assembly.GetTypes().Where(t => !t.Name.Contains('<') && !t.IsGenericTypeDefinition))
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsLiteral && !f.IsInitOnly && !f.Name.Contains('<'))
                        f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            Application.Current = null;
            PhoneApplicationFrame.s_Current = null;
        }

        public void Activate()
        {
            if (m_Tombstone == null) throw new InvalidOperationException("The app is not deactivated.");
            List<Uri> pages = m_Tombstone;
            m_Tombstone = null;
            Start(pages);
        }

        /// <summary>
        /// Only Obscured is raised here. On a phone, an app that leaves application idle detection
        /// enabled is also deactivated when the lock screen engages; here that takes a separate
        /// Deactivate.
        /// </summary>
        public void Lock() { m_bLocked = true; Frame.RaiseObscured(true); Pump(); }
        public void Unlock() { m_bLocked = false; Frame.RaiseObscured(false); Pump(); }

        public void Dispose()
        {
            IsClosed = true;
            EndProcess();
            SynchronizationContext.SetSynchronizationContext(m_PrevContext);
        }

        // ---- the screen as text ----

        public string Screen()
        {
            if (IsClosed) return "(the app is closed)" + Environment.NewLine;
            if (m_Tombstone != null) return "(the app is deactivated)" + Environment.NewLine;
            var sb = new StringBuilder();
            PhoneApplicationPage page = Page;
            sb.AppendLine("== " + page.GetType().Name + " " + Frame.m_CurrentUri + " ==" + (m_bLocked ? " (locked)" : ""));
            Print(page, 0, sb);
            IApplicationBar bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                sb.AppendLine("appbar: " + string.Join("  ", bar.Buttons.Cast<ApplicationBarMenuItem>().Select((b, i) => "[" + i + "] " + Item(b))));
                if (bar.MenuItems.Count > 0)
                    sb.AppendLine("menu" + (bar.IsMenuEnabled ? "" : " (off)") + ": " + string.Join("  ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select((m, i) => "[" + i + "] " + Item(m))));
            }
            return sb.ToString();
        }

        private static string Item(ApplicationBarMenuItem item) { return (item.Text ?? "").Trim() + (item.IsEnabled ? "" : " (off)"); }

        // Shown elements only: not collapsed, not transparent, not moved off the screen by a render transform.
        private static void Print(UIElement el, double shift, StringBuilder sb)
        {
            if (el.Visibility != Visibility.Visible || el.Opacity <= 0) return;
            shift += ShiftX(el);
            var fe = el as FrameworkElement;
            double left = Layout.RootPosition(el).X + shift;
            bool onScreen = fe == null || (left < Layout.FrameWidth && left + fe.ActualWidth > 0);
            string line = onScreen ? Describe(el) : null;
            if (line != null) sb.AppendLine(line);
            var items = el as ItemsControl;
            if (items != null)
            {
                var picker = items as ListPicker;
                if (onScreen && (picker == null || picker.ListPickerMode != ListPickerMode.Normal))
                    for (int i = 0; i < items.Containers.Count; i++)
                        if (items.Containers[i].Visibility == Visibility.Visible)
                            sb.AppendLine("  " + i + ": " + (picker != null && items.Containers[i].IsSelected ? "* " : "") + ItemText(items.Containers[i]));
                return;
            }
            foreach (UIElement child in el.VisualChildren) Print(child, shift, sb);
        }

        private static string Describe(UIElement el)
        {
            var fe = el as FrameworkElement;
            string name = fe != null && !string.IsNullOrEmpty(fe.Name) ? fe.Name + ": " : "";
            var text = el as TextBlock;
            if (text != null) return text.Text.Trim().Length == 0 ? null : name + text.Text.Trim();
            var box = el as TextBox;
            if (box != null) return name + "[" + box.Text + "]";
            var toggle = el as ToggleButton;
            if (toggle != null) return name + (toggle.IsChecked == true ? "[x] " : "[ ] ") + toggle.Content;
            var button = el as ButtonBase;
            if (button != null) return name + "(" + (button.Content as string ?? Icon(button)).Trim() + ")" + (button.IsEnabled ? "" : " (off)");
            var picker = el as ListPicker;
            if (picker != null) return name + "< " + picker.SelectedItem + " >";
            var items = el as ItemsControl;
            if (items != null) return name + (items.Containers.Count == 0 ? "(empty)" : "");
            var image = el as Image;
            var bitmap = image != null ? image.Source as BitmapSource : null;
            var shape = image != null ? image.RenderTransform as CompositeTransform : null;
            if (bitmap != null && bitmap.m_bOpened)
                return name + "image " + bitmap.PixelWidth + "x" + bitmap.PixelHeight + (shape == null ? "" : string.Format(CultureInfo.InvariantCulture,
                    " scale {0:0.##} at {1:0},{2:0}", shape.ScaleX, shape.TranslateX, shape.TranslateY));
            var media = el as MediaElement;
            if (media != null) return name + "media " + media.CurrentState;
            var browser = el as WebBrowser;
            if (browser != null && browser.Source != null)
                return name + browser.Source + Environment.NewLine + "  " + (browser.m_Text.Length > 300 ? browser.m_Text.Substring(0, 300) + "..." : browser.m_Text)
                    + string.Concat(browser.m_Links.Select((l, i) => Environment.NewLine + "  link " + i + ": " + l));
            var progress = el as ProgressBar;
            if (progress != null && progress.IsIndeterminate) return name + "(busy)";
            return null;
        }

        // A button without text shows the file name of its image.
        private static string Icon(ButtonBase button)
        {
            PropertyInfo p = button.GetType().GetProperties().FirstOrDefault(x => x.PropertyType == typeof(ImageSource));
            var bitmap = p != null ? p.GetValue(button) as BitmapImage : null;
            return bitmap != null && bitmap.UriSource != null ? Path.GetFileName(bitmap.UriSource.OriginalString) : "";
        }

        private static string ItemText(ContentControl container)
        {
            if (container.m_TemplateRoot == null) return (container.Content ?? "").ToString().Trim();
            var parts = new List<string>();
            foreach (UIElement el in UIElement.Descendants(container.m_TemplateRoot).Where(IsShown))
            {
                var text = el as TextBlock;
                var toggle = el as ToggleButton;
                var progress = el as ProgressBar;
                if (text != null && text.Text.Trim().Length > 0) parts.Add(text.Text.Trim());
                else if (toggle != null) parts.Add(toggle.IsChecked == true ? "[x]" : "[ ]");
                else if (progress != null && !progress.IsIndeterminate) parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:0}%", progress.Value));
            }
            return string.Join(" | ", parts);
        }
    }
}
