/*
 * Shows the page with the run-under-locked-screen option and the app version. Arriving loads the
 * option from App.StateFlags into the checkbox and reads the version from the package manifest.
 * Leaving writes the checkbox back and saves the options.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Xml;
using System.Net.NetworkInformation;

namespace VelroZa
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            RunUnderLockedScreenCheckBox.IsChecked = App.StateFlags.ISSET_OptRunUnderLockedScreen();
            VersionNumberTextBlock.Text = GetAppVersion();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // IsChecked is a nullable bool, and an indeterminate (null) state is stored as off.
            // The options are saved each time the page is left.
            App.StateFlags.SET_OptRunUnderLockedScreen(RunUnderLockedScreenCheckBox.IsChecked ?? false);
            App.StateFlags.SaveOptions();
        }

        public static string GetAppVersion()  // copy from: Windows dev phone WMAppInfo sample
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // The XAP resolver lets XmlReader open the manifest from inside the app package.
            settings.XmlResolver = new XmlXapResolver();
            try
            {
                using (XmlReader r = XmlReader.Create("WMAppManifest.xml", settings))
                {
                    r.ReadToDescendant("App");
                    // If ReadToDescendant finds no App element, the reader ends up at the end of
                    // the document, IsStartElement is false, and the method falls through to null.
                    if (r.IsStartElement()) { return r.GetAttribute("Version"); }
                }
            }
            catch { }
            // The result is also null when the manifest can't be read, because the empty catch
            // swallows every exception.
            return null;
        }
    }
}
