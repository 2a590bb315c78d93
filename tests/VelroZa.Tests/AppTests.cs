using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using Xunit;

namespace VelroZa.Tests
{
    public class AppTests : PhoneTest
    {
        /// <summary>
        /// Stores the trial start as a UTC file time in invariant digits. A fresh install shows 5
        /// days left, so 2.5 days used must show 3: the count is rounded up. Six days used is past
        /// the trial.
        /// </summary>
        private static void TrialStartedDaysAgo(double days)
        {
            Put("system.dat", DateTime.Now.AddDays(-days).ToFileTimeUtc().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One boolean in AppOptions.dat, the same layout the About test reads back with
        /// ReadBoolean.
        /// </summary>
        private static void RunUnderLockedScreenOption()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var w = new BinaryWriter(store.CreateFile("AppOptions.dat"))) w.Write(true);
        }

        [Fact]
        public void AboutShowsVersionAndSavesTheOption()
        {
            Launch();
            Phone.Menu(5);
            Assert.Contains("VersionNumberTextBlock: 1.0.0.0", Screen);
            Assert.Contains("RunUnderLockedScreenCheckBox: [ ] ", Screen);
            Phone.Click("RunUnderLockedScreenCheckBox");
            Phone.Back();
            // Closing the emulator before reading the file and relaunching checks the option as
            // stored, not as held by the running app.
            Phone.Dispose();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var r = new BinaryReader(store.OpenFile("AppOptions.dat", FileMode.Open))) Assert.True(r.ReadBoolean());
            Launch();
            Phone.Menu(5);
            Assert.Contains("RunUnderLockedScreenCheckBox: [x] ", Screen);
        }

        [Fact]
        public void TrialShowsTheDaysLeft()
        {
            TrialStartedDaysAgo(2.5);
            Launch();
            Assert.Contains("TRIAL MODE • 3 days left", Screen);
            Assert.Contains("[3] 购买", Screen);
        }

        [Fact]
        public void ExpiredTrialLocksTheView()
        {
            Put("data/a.txt", "a");
            TrialStartedDaysAgo(6);
            Launch();
            Assert.Contains("Trial period for Obtatro File Transporter has expired.", Screen);
            // The expired view is expected to refuse these inputs with InvalidOperationException;
            // only the buy button still works.
            Assert.Throws<InvalidOperationException>(() => Phone.Tap("FileListBox", 0));
            Assert.Throws<InvalidOperationException>(() => Phone.AppBar(2));
            Assert.Throws<InvalidOperationException>(() => Phone.Menu(5));
            Phone.Click("购买");
            Assert.Contains("MarketplaceDetailTask: ", Output.ToString());
            Phone.Dispose();
            Launch();                                           // and it stays expired
            Assert.Contains("has expired", Screen);
        }

        [Fact]
        public void ResumeRestoresFolderAndViewer()
        {
            Put("data/sub/a.txt", "text a");
            Launch();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0);
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MoreMenuListBox", 1);
            Phone.Deactivate();
            // While deactivated the emulator shows only this line, so the page and queue below
            // must come back from saved state.
            Assert.Equal("(the app is deactivated)", Screen.Trim());
            Phone.Activate();
            Assert.Contains("== WebViewerPage", Screen);
            Assert.Contains("WebViewer: data/sub/a.txt", Screen);
            Phone.Back();
            Assert.Contains("PathInfoText_CURRENT: sub", Screen);
            Assert.Equal("  0: a | 6 Bytes • TXT", Items("FileListBox"));
        }

        [Fact]
        public void ResumeRestoresTheTransferQueue()
        {
            StartServer();
            PutPc("a.txt", "aaa");
            Launch();
            OpenRemote();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            // The transfer runs on the app's own threads, so the test waits for the session's back
            // menu.
            Until(() => Screen.Contains("menu: [0] 返回"));
            Phone.Deactivate();
            Phone.Activate();
            Assert.Contains("== FileTransferPage", Screen);
            Assert.Contains("0: a.txt | 100% | DONE • 3 Bytes", Screen);
            Phone.Back();
            Assert.Contains("FolderAccentLabel: 127.0.0.1", Screen);
        }

        [Fact]
        public void TransfersRunUnderTheLockedScreenWithTheOption()
        {
            StartServer();
            PutPc("a.txt", "aaa");
            Launch();
            OpenRemote();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            Until(() => Screen.Contains("menu: [0] 返回"));
            // Without the option the idle detection stays on during a transfer.
            Assert.Equal(IdleDetectionMode.Enabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            Phone.Back();

            // Written before the relaunch so the new app instance reads it at start.
            RunUnderLockedScreenOption();
            Phone.Dispose();
            Launch();
            OpenRemote();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            Until(() => Screen.Contains("menu: [0] 返回"));
            Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            Phone.Back();
            // Leaving the transfer page turns idle detection back on.
            Assert.Equal(IdleDetectionMode.Enabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
        }

        [Fact]
        public void LockedScreenStopsProgressUpdates()
        {
            Put("data/a.mp3", "aaa");
            Launch();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MoreMenuListBox", 1);
            Phone.Lock();
            Assert.Contains("TextBlock_CurrentState: PLAYING", Screen);
            Phone.Wait(1500);                                   // the player's status timer would have ticked
            Assert.Contains("TextBlock_CurrentState: PLAYING", Screen);
            Phone.Unlock();
            // Either 00:01 or 00:02, depending on how far playback got before the unlock.
            Assert.Matches("TextBlock_CurrentState: 00:0[12]", Screen);      // the position moved on meanwhile
        }
    }
}
