// Stand-in for the Windows Phone 7 platform: Microsoft.Phone (frame, pages, navigation, application bar,
// lifetime service, web browser control, tasks, marketplace licence). Headless; the emulator (Emulator.cs)
// plays the phone's input and its system side.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri, object content, NavigationMode mode) { Uri = uri; Content = content; NavigationMode = mode; }
        public Uri Uri { get; }
        public object Content { get; }
        public NavigationMode NavigationMode { get; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception error) { Uri = uri; Exception = error; }
        public Uri Uri { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame m_Frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { m_Frame = frame; }
        public bool CanGoBack { get { return m_Frame.CanGoBack; } }
        public bool Navigate(Uri source) { return m_Frame.Navigate(source); }
        public void GoBack() { m_Frame.GoBack(); }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString) { QueryString = queryString ?? new Dictionary<string, string>(); }
        public IDictionary<string, string> QueryString { get; }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; }
    }

    public class ObscuredEventArgs : EventArgs
    {
        internal ObscuredEventArgs(bool isLocked) { IsLocked = isLocked; }
        public bool IsLocked { get; }
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }
        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;
        public SupportedPageOrientation SupportedOrientations { get; set; }
        /// <summary>
        /// Nothing in this stub ever raises this event, while the phone raises it when the device
        /// turns.
        /// </summary>
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected internal virtual void OnBackKeyPress(CancelEventArgs e) { }
    }

    // The app's frame: a back stack of page instances (or only their URIs after tombstoning). Navigate creates
    // the page whose XAML sits at the URI's path, its x:Class, with the query string as its NavigationContext.
    public class PhoneApplicationFrame : Frame
    {
        internal static PhoneApplicationFrame s_Current;
        internal readonly List<KeyValuePair<Uri, PhoneApplicationPage>> m_BackStack = new List<KeyValuePair<Uri, PhoneApplicationPage>>();
        internal Uri m_CurrentUri;
        private readonly NavigationService m_Service;

        public PhoneApplicationFrame()
        {
            s_Current = this;
            m_bLoaded = true;
            m_Service = new NavigationService(this);
        }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<ObscuredEventArgs> Obscured;
        public event EventHandler Unobscured;

        /// <summary>
        /// Always PortraitUp here, whatever the device does, while the phone's frame reports its
        /// current orientation.
        /// </summary>
        public PageOrientation Orientation { get { return PageOrientation.PortraitUp; } }
        public bool CanGoBack { get { return m_BackStack.Count > 0; } }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() => Show(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back.");
            Dispatcher.BeginInvoke(() => { if (CanGoBack) GoBackNow(); });
        }

        internal void GoBackNow()
        {
            KeyValuePair<Uri, PhoneApplicationPage> entry = m_BackStack[m_BackStack.Count - 1];
            m_BackStack.RemoveAt(m_BackStack.Count - 1);
            Show(entry.Key, NavigationMode.Back, entry.Value);
        }

        internal void Show(Uri uri, NavigationMode mode, PhoneApplicationPage page)
        {
            if (page == null)
            {
                try { page = CreatePage(uri); }
                catch (Exception e)
                {
                    var failed = new NavigationFailedEventArgs(uri, e);
                    if (NavigationFailed != null) NavigationFailed(this, failed);
                    if (!failed.Handled) throw;
                    return;
                }
            }
            var e1 = new NavigationEventArgs(uri, page, mode);
            var old = Content as PhoneApplicationPage;
            if (old != null)
            {
                old.OnNavigatedFrom(e1);
                if (mode == NavigationMode.New) m_BackStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(m_CurrentUri, old));
            }
            m_CurrentUri = uri;
            page.NavigationService = m_Service;
            page.NavigationContext = new NavigationContext(Query(uri));
            m_bLoaded = false;
            Content = page;
            m_bLoaded = true;
            if (Navigated != null) Navigated(this, e1);
            page.OnNavigatedTo(e1);
            RaiseLoaded(page);
        }

        private static PhoneApplicationPage CreatePage(Uri uri)
        {
            string path = uri.OriginalString.Split('?')[0].TrimStart('/');
            var assembly = Application.Current.GetType().Assembly;
            Stream xaml = assembly.GetManifestResourceStream(path);
            if (xaml == null) throw new InvalidOperationException("No XAML for page " + path);
            string cls;
            using (var reader = new StreamReader(xaml))
                cls = System.Xml.Linq.XElement.Parse(reader.ReadToEnd()).Attribute(System.Xml.Linq.XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml")).Value;
            return (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType(cls, true));
        }

        private static Dictionary<string, string> Query(Uri uri)
        {
            var result = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0) return result;
            foreach (string pair in s.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) result[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return result;
        }

        internal void RaiseObscured(bool obscured)
        {
            if (obscured) { if (Obscured != null) Obscured(this, new ObscuredEventArgs(true)); }
            else if (Unobscured != null) Unobscured(this, EventArgs.Empty);
        }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    // Navigate raises Navigating, reads the page (http, or a relative URI = an isolated-storage file) and raises
    // LoadCompleted. It shows the page's text and follows its links when tapped (see Emulator).
    public sealed class WebBrowser : Control
    {
        private Uri m_Source;
        internal string m_Text;
        internal List<string> m_Links = new List<string>();

        public Uri Source { get { return m_Source; } }
        public event EventHandler<NavigatingEventArgs> Navigating;
        public event LoadCompletedEventHandler LoadCompleted;

        public void Navigate(Uri uri)
        {
            Dispatcher.BeginInvoke(() =>
            {
                var e = new NavigatingEventArgs(uri);
                if (Navigating != null) Navigating(this, e);
                if (e.Cancel) return;
                if (uri.IsAbsoluteUri) { System.Windows.Fetch.Start(uri, data => Dispatcher.BeginInvoke(() => Show(uri, data))); return; }
                byte[] local = null;
                try
                {
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (Stream s = store.OpenFile(uri.OriginalString, FileMode.Open))
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); local = ms.ToArray(); }
                }
                catch { }
                Show(uri, local);
            });
        }

        private void Show(Uri uri, byte[] data)
        {
            // A page that could not be read ends here with no event at all, while the phone's
            // control raises NavigationFailed.
            if (data == null) return;
            string html = Encoding.UTF8.GetString(data);
            m_Source = uri;
            m_Links = Regex.Matches(html, "href\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            m_Text = Array.IndexOf(data, (byte)0) >= 0 ? "(" + data.Length + " bytes, not text)" : Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), "\\s+", " ").Trim();
            if (LoadCompleted != null) LoadCompleted(this, new NavigationEventArgs(uri, null, NavigationMode.New));
        }

        internal void FollowLink(int index)
        {
            string link = m_Links[index];
            Uri target;
            if (Uri.TryCreate(link, UriKind.Absolute, out target) && target.Scheme != "file") { Navigate(target); return; }
            if (m_Source.IsAbsoluteUri) { Navigate(new Uri(m_Source, link)); return; }
            string current = m_Source.OriginalString;
            int slash = current.LastIndexOf('/');
            Navigate(new Uri((slash >= 0 ? current.Substring(0, slash + 1) : "") + link, UriKind.Relative));
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public sealed class LaunchingEventArgs : EventArgs { }
    public sealed class ActivatedEventArgs : EventArgs { }
    public sealed class DeactivatedEventArgs : EventArgs { }
    public sealed class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; internal set; }
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseActivated() { if (Activated != null) Activated(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
    }

    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
        bool IsMenuEnabled { get; set; }
        bool IsVisible { get; set; }
        double Opacity { get; set; }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        /// <summary>
        /// This list takes any number of buttons, while the phone's application bar allows at most
        /// four.
        /// </summary>
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
        public bool IsMenuEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { }
        public ApplicationBarMenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        internal void RaiseClick() { if (Click != null) Click(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }
        public Uri IconUri { get; set; }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));
        public static void SetIsVisible(DependencyObject element, bool isVisible) { element.SetValue(IsVisibleProperty, isVisible); }
    }
}

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; internal set; }
        public string OriginalFileName { get; internal set; }
    }

    // Completes with the photo file that the host was given (once), else cancelled.
    public sealed class PhotoChooserTask
    {
        public event EventHandler<PhotoResult> Completed;

        public void Show()
        {
            string file = WindowsPhone.Emulator.s_PhotoFile;
            WindowsPhone.Emulator.s_PhotoFile = null;
            var result = new PhotoResult { TaskResult = TaskResult.Cancel };
            if (file != null) { result.TaskResult = TaskResult.OK; result.ChosenPhoto = File.OpenRead(file); result.OriginalFileName = file; }
            WindowsPhone.Emulator.Output.WriteLine("PhotoChooserTask: " + (file ?? "cancelled"));
            Dispatcher.BeginInvoke(() => { if (Completed != null) Completed(this, result); });
        }

        private static System.Windows.Threading.Dispatcher Dispatcher { get { return System.Windows.Threading.Dispatcher.UI; } }
    }

    public sealed class WebBrowserTask
    {
        public string URL { get; set; }
        /// <summary>
        /// Only writes the URL to the emulator's output; the phone opens its web browser at that
        /// address.
        /// </summary>
        public void Show() { WindowsPhone.Emulator.Output.WriteLine("WebBrowserTask: " + URL); }
    }

    public sealed class MarketplaceDetailTask
    {
        /// <summary>
        /// Only writes a line to the emulator's output; the phone opens the marketplace page of the
        /// app.
        /// </summary>
        public void Show() { WindowsPhone.Emulator.Output.WriteLine("MarketplaceDetailTask: this app's details page"); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    // Answers trial (unpaid); only a test's own call may say otherwise.
    public sealed class LicenseInformation
    {
        internal static bool s_bIsTrial = true;
        public bool IsTrial() { return s_bIsTrial; }
    }
}

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        public string Name { get; protected set; }
    }
}
