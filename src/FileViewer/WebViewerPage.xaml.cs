/*
 * Shows a remote or local file in the WebViewer browser control. OnNavigatedTo can restore a saved
 * index and build m_CurrentUri, which Loaded then navigates to. Otherwise Loaded reads the index
 * from the query string, and goes back when it cannot resolve a file. The Navigating handler
 * cancels absolute navigations to any other address and opens them in the system browser. The
 * progress bar shows from construction and at each allowed navigation until LoadCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;

namespace VelroZa
{
    public partial class WebViewerPage : PhoneApplicationPage
    {

        private bool m_bIsRemoteFile;
        private int m_iCurrentFileIndex;
        /// <summary>
        /// Set by LoadWebPage: an absolute URL for a remote file, a relative path from
        /// GetAbsLocalPath for a local file, or null when no file was resolved.
        /// </summary>
        private Uri m_CurrentUri;

        public WebViewerPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(WebViewerPage_Loaded);

             ShowProgressBar(true);
        }

        public void SaveStates()
        {
            // save current file and displaypos
            FileViewer.SaveStates(
                m_iCurrentFileIndex, m_bIsRemoteFile, -1.0, true);
        }

        void WebViewerPage_Loaded(object sender, RoutedEventArgs e)
        {
            WebViewer.Navigating += new EventHandler<NavigatingEventArgs>(WebViewer_Navigating);
            WebViewer.LoadCompleted += new LoadCompletedEventHandler(WebViewer_LoadCompleted);

            // OnNavigatedTo runs before Loaded, so a URI restored from saved state is navigated to
            // here.
            if (m_CurrentUri != null)
            {
                WebViewer.Navigate(m_CurrentUri);
            }
            else
            {
                // LoadWebPage only runs when the query string was parsed, because of the
                // short-circuit &&.
                if (FileViewer.GetFileIndexFromPageQuery(
                    this.NavigationContext.QueryString, out m_iCurrentFileIndex, out m_bIsRemoteFile) && LoadWebPage())
                {
                    WebViewer.Navigate(m_CurrentUri);
                }
                else
                {
                    try
                    {
                        // An exception from GoBack is ignored, and the page then stays open.
                        this.NavigationService.GoBack();
                    }
                    catch
                    {
                    }
                }
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (FileViewer.LoadStates(out m_iCurrentFileIndex, out m_bIsRemoteFile))
            {
                LoadWebPage();
            }
        }

        private bool LoadWebPage()
        {
            // Cleared first, so a failed lookup leaves null and the Navigating filter does not
            // apply.
            m_CurrentUri = null;

            // A negative index, or one past the end of the selected list, returns false.
            if (0 <= m_iCurrentFileIndex)
            {
                if (m_bIsRemoteFile)
                {
                    if (m_iCurrentFileIndex < App.RemoteFolder.Files.Count)
                    {
                        App.RemoteFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                        m_CurrentUri = new Uri(App.RemoteFolder.GetPathAsFullUrl(App.RemoteFolder.Files[m_iCurrentFileIndex].Name), UriKind.Absolute);
                        return true;
                    }
                }
                else
                {
                    if (m_iCurrentFileIndex < App.LocalFolder.Files.Count)
                    {
                        App.LocalFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                        m_CurrentUri = new Uri(App.LocalFolder.GetAbsLocalPath(App.LocalFolder.Files[m_iCurrentFileIndex].Name), UriKind.Relative);
                        return true;
                    }
                }
            }

            return false;
        }

        void WebViewer_LoadCompleted(object sender, NavigationEventArgs e)
        {
            ShowProgressBar(false);
        }

        void WebViewer_Navigating(object sender, NavigatingEventArgs e)
        {
            if (e.Uri.IsAbsoluteUri && m_CurrentUri != null)
            {
                if (!m_CurrentUri.IsAbsoluteUri ||
                    m_CurrentUri.AbsoluteUri != e.Uri.AbsoluteUri)
                {
                    e.Cancel = true;
                    OpenSystemWebBrowser(e.Uri.AbsoluteUri);
                    return;
                }
            }

            ShowProgressBar(true);
        }

        private void OpenSystemWebBrowser(string StrAbsoluteUri)
        {
            Microsoft.Phone.Tasks.WebBrowserTask wbtask = new Microsoft.Phone.Tasks.WebBrowserTask();
            wbtask.URL = StrAbsoluteUri;
            wbtask.Show();
        }

        private void ShowProgressBar(bool bShow)
        {
            if (bShow)
            {
                LoadingProgressBar.IsIndeterminate = true;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                LoadingProgressBar.IsIndeterminate = false;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
