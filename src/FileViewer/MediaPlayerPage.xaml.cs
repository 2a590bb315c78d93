/*
 * Plays one audio or video file from a local or a remote folder list and drives an overlaid
 * control panel with play/pause, previous/next, a draggable seek bar and auto-hide. Navigation
 * events and the page query choose the file index. LoadCurrentMedia then assigns the media source,
 * and the player's MediaOpened, MediaEnded and MediaFailed events carry control on from there. A
 * one-second DispatcherTimer refreshes the panel's position text and bar while the panel is
 * visible, and it also hides the panel once the auto-hide deadline in m_AutoHideTime has passed.
 * Position and play state are captured on navigating away and replayed in MediaOpened through
 * m_dPlayStartPositionInMsec and m_bPlayOnLoad.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace VelroZa
{
    public partial class MediaPlayerPage : PhoneApplicationPage
    {
        /// <summary>
        /// Milliseconds of inactivity before the control panel hides during video playback;
        /// ResetAutoHideTime adds it to the current time.
        /// </summary>
        const int _CONST_AutoHideWaitTime = 2500;

        /// <summary>
        /// When true, a failure before the media opens sends the page back after the error message.
        /// The initial load passes true; previous/next loads pass false, so a bad file there leaves
        /// the page open.
        /// </summary>
        private bool m_bClosePageOnMediaOpenError = true;

        /// <summary>
        /// Saved start position for the next MediaOpened; any negative value means there is nothing
        /// to restore.
        /// </summary>
        private double m_dPlayStartPositionInMsec = -1;
        /// <summary>
        /// Whether the restored media should keep playing (true) or be paused at the restored
        /// position (false).
        /// </summary>
        private bool m_bPlayOnLoad = true;
        private bool m_bIsRemoteFile = false;
        /// <summary>
        /// Index into App.RemoteFolder.Files or App.LocalFolder.Files, depending on
        /// m_bIsRemoteFile; -1 until a file is chosen.
        /// </summary>
        private int m_iCurrentFileIndex = -1;

        /// <summary>
        /// Created lazily by RefreshMediaControlPanel and reused; every hide/pause path only stops
        /// it.
        /// </summary>
        private DispatcherTimer m_TIMER_UpdatePlayStatus;

        Image m_IMG_AudioFileIcon = null;
        Storyboard m_STB_ShowMediaControlPanel;
        Storyboard m_STB_HideMediaControlPanel;
        /// <summary>
        /// Deadline for auto-hiding the panel; DateTime.MaxValue disables auto-hide.
        /// </summary>
        DateTime m_AutoHideTime = DateTime.MaxValue;

        public MediaPlayerPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MediaPlayerPage_Loaded);

            ShowProgressBar(true);
            // Passing false sets the deadline to DateTime.MaxValue, so nothing auto-hides before
            // media opens.
            ResetAutoHideTime(false);
        }
        public void SaveStates()
        {
            // Hands the fields captured in OnNavigatedFrom to FileViewer so OnNavigatedTo can
            // later restore them through FileViewer.LoadStates.
            FileViewer.SaveStates(m_iCurrentFileIndex, m_bIsRemoteFile, m_dPlayStartPositionInMsec, m_bPlayOnLoad);
        }

        /// <summary>
        /// Stays false until MediaOpened completes; MediaFailed uses it to tell an open failure
        /// from a playback failure.
        /// </summary>
        private bool m_bMediaOpened = false;
        private void MediaPlayerPage_Loaded(object sender, RoutedEventArgs e)
        {
            MediaPlayer.MediaOpened += new RoutedEventHandler(MediaPlayer_MediaOpened);
            MediaPlayer.MediaEnded += new RoutedEventHandler(MediaPlayer_MediaEnded);
            MediaPlayer.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(MediaPlayer_MediaFailed);
            MediaPlayer.CurrentStateChanged += new RoutedEventHandler(MediaPlayer_CurrentStateChanged);
            Grid_MediaControlPanel.ManipulationStarted += new EventHandler<ManipulationStartedEventArgs>(MediaControlPanel_ManipulationStarted);
            Grid_MediaControlPanel.ManipulationCompleted += new EventHandler<ManipulationCompletedEventArgs>(MediaControlPanel_ManipulationCompleted);

            // Determine if initialization is needed, using the same Uri as source as a flag.
            if (MediaPlayer.Source != null)
                return;

            // On a first visit the file index and its local/remote flag come from the navigation
            // query string.
            if (FileViewer.GetFileIndexFromPageQuery(this.NavigationContext.QueryString, out m_iCurrentFileIndex, out m_bIsRemoteFile))
            {
                LoadCurrentMedia(true);
                ShowMediaControlPanel(true, false);
            }
            else
            {
                m_bClosePageOnMediaOpenError = true;
                // An unreadable query counts as an open failure: m_bMediaOpened is false, so the
                // user sees the format message and the page navigates back.
                MediaPlayer_MediaFailed();
            }
        }
        void MediaControlPanel_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Auto-hide is disabled while the user is touching the panel, so it cannot vanish
            // under a finger.
            ResetAutoHideTime(false);
        }
        void MediaControlPanel_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // Re-arms the auto-hide countdown once the touch ends; it only arms for video files.
            ResetAutoHideTime(true);
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Restored state takes precedence here; Loaded then sees a source already assigned and
            // skips the query-based load.
            if (FileViewer.LoadStates(out m_iCurrentFileIndex, out m_bIsRemoteFile, out m_dPlayStartPositionInMsec, out m_bPlayOnLoad))
            {
                LoadCurrentMedia(true);
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Captures play state and position before the source is cleared below, because both
            // are lost once Source is null.
            m_bPlayOnLoad = (MediaPlayer.CurrentState == MediaElementState.Playing);
            m_dPlayStartPositionInMsec = MediaPlayer.Position.TotalMilliseconds;
            // Resuming rewinds 1.5 s so some context is replayed, e.g. 60000 ms saved as 58500 ms.
            // A position under 1500 ms goes negative and is treated by MediaOpened as no saved
            // position.
            if(m_bPlayOnLoad)
                m_dPlayStartPositionInMsec -= 1500;

            MediaPlayer.Stop();
            MediaPlayer.Source = null;
            ShowMediaControlPanel(false, false);
            // Leaving the page withdraws the permission to keep running under the lock screen that
            // MediaOpened grants for audio.
            App.RunUnderLockedScreen(false);
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Returns true once a source has been assigned. Opening itself is asynchronous and ends in
        /// MediaOpened or MediaFailed. Any out-of-range index or exception falls through to
        /// MediaFailed and returns false.
        /// </summary>
        private bool LoadCurrentMedia(bool bClosePageOnMediaOpenError = false)
        {
            // Cleared so that a failure of this new file is reported as an open failure, not as a
            // playback error.
            m_bMediaOpened = false;
            m_bClosePageOnMediaOpenError = bClosePageOnMediaOpenError;
            // Empties the seek bar so the previous file's progress is not shown while the new one
            // loads.
            Border_CurrentPlayPosition.Width = 0;
            ShowMediaControlPanel(true, true);
            ShowProgressBar(true);

            if (m_bIsRemoteFile)
            {
                if (m_iCurrentFileIndex >= 0 && m_iCurrentFileIndex < App.RemoteFolder.Files.Count)
                {
                    // Marks the file in the folder list so the list view can reflect the file
                    // currently playing.
                    App.RemoteFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                    TextBlock_MediaName.Text = App.RemoteFolder.Files[m_iCurrentFileIndex].DisplayName;
                    // A remote file is streamed from an absolute URL. MediaFailed relies on an
                    // absolute Uri to recognise a remote source.
                    MediaPlayer.Source = new Uri(App.RemoteFolder.GetPathAsFullUrl(App.RemoteFolder.Files[m_iCurrentFileIndex].Name), UriKind.Absolute);
                    return true;
                }
            }
            else
            {
                if (m_iCurrentFileIndex >= 0 && m_iCurrentFileIndex < App.LocalFolder.Files.Count)
                {
                    try
                    {
                        App.LocalFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                        TextBlock_MediaName.Text = App.LocalFolder.Files[m_iCurrentFileIndex].DisplayName;

                        using (System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            System.IO.IsolatedStorage.IsolatedStorageFileStream FileStream;
                            try
                            {
                                // Local files are read from isolated storage as a stream handed
                                // directly to the player with SetSource.
                                FileStream = isoStore.OpenFile(App.LocalFolder.GetAbsLocalPath(App.LocalFolder.Files[m_iCurrentFileIndex].Name), System.IO.FileMode.Open);
                                MediaPlayer.SetSource(FileStream);
                                return true;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            // Reached on a bad index or any exception while opening the local stream; it shows the
            // error UI and possibly navigates back.
            MediaPlayer_MediaFailed();
            return false;
        }

        /// <summary>
        /// Picks the shortest form that shows the largest nonzero unit. For example, 75 s gives
        /// "01:15", 1 h 2 min 3 s gives "01:02:03", and 1 day 2 h gives "01.02:00:00".
        /// </summary>
        private string FormatTimeSpan(TimeSpan SrcTime)
        {
            if (SrcTime.Days > 0)
                return string.Format("{0:00}.{1:00}:{2:00}:{3:00}", SrcTime.Days, SrcTime.Hours, SrcTime.Minutes, SrcTime.Seconds);
            if (SrcTime.Hours > 0)
                return string.Format("{0:00}:{1:00}:{2:00}", SrcTime.Hours, SrcTime.Minutes, SrcTime.Seconds);
            return string.Format("{0:00}:{1:00}", SrcTime.Minutes, SrcTime.Seconds);
        }

        /// <summary>
        /// The image is created only on first show and then only toggled, so repeated audio files
        /// reuse one element.
        /// </summary>
        private void ShowAudioFileIcon(bool bShow)
        {
            if (bShow)
            {
                if (m_IMG_AudioFileIcon == null)
                {
                    m_IMG_AudioFileIcon = new Image() { Stretch = Stretch.UniformToFill };
                    // Inserted at index 0 so it is drawn beneath the player and the control panel,
                    // which come later in LayoutRoot.
                    LayoutRoot.Children.Insert(0, m_IMG_AudioFileIcon);
                    m_IMG_AudioFileIcon.Source = new BitmapImage(new Uri("/VelroZa;component/Images/player.audio.image.jpg", UriKind.Relative));
                    m_IMG_AudioFileIcon.VerticalAlignment = VerticalAlignment.Bottom;
                    m_IMG_AudioFileIcon.HorizontalAlignment = HorizontalAlignment.Left;
                }

                m_IMG_AudioFileIcon.Visibility = System.Windows.Visibility.Visible;

            }
            else
            {
                if (m_IMG_AudioFileIcon != null)
                    m_IMG_AudioFileIcon.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void ShowProgressBar(bool bShow)
        {
            if (bShow)
            {
                // Indeterminate mode is switched off when hiding, so the animation does not keep
                // running on a collapsed bar.
                LoadingProgressBar.IsIndeterminate = true;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                LoadingProgressBar.IsIndeterminate = false;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Judged from the decoded frame size, so it is meaningful only after MediaOpened; before
        /// that both dimensions are 0 and the file counts as audio.
        /// </summary>
        private bool IsVideoFile()
        {
            if (MediaPlayer.NaturalVideoHeight > 0 && MediaPlayer.NaturalVideoWidth > 0)
                return true;
            return false;
        }

        /// <summary>
        /// True while the seek bar is being dragged; the periodic refresh then leaves the bar alone
        /// so the drag preview is not overwritten.
        /// </summary>
        bool m_bPlayPositionDragStarted = false;
        void MediaPlayer_MediaOpened(object sender = null, RoutedEventArgs e = null)
        {
            ShowProgressBar(false);

            // Live or unknown-length streams have no TimeSpan, so the total time is hidden by
            // opacity instead of removed from layout.
            if (MediaPlayer.NaturalDuration.HasTimeSpan)
            {
                TextBlock_TotalTime.Text = FormatTimeSpan(MediaPlayer.NaturalDuration.TimeSpan);
                TextBlock_TotalTime.Opacity = 1;
            }
            else
                TextBlock_TotalTime.Opacity = 0;

            // Verify natural video dimensions.
            if (IsVideoFile())
            {
                ShowAudioFileIcon(false);
            }
            else
            {
                // Audio may keep playing under the lock screen; video shows the frame and gets no
                // audio artwork.
                App.RunUnderLockedScreen(true);
                ShowAudioFileIcon(true);
            }

            if (m_dPlayStartPositionInMsec >= 0)
            {
                // The pause comes before the seek so a restored but previously paused file never
                // starts audibly.
                if (!m_bPlayOnLoad)
                    MediaPlay_PAUSE();
                MediaPlayer.Position = TimeSpan.FromMilliseconds(m_dPlayStartPositionInMsec);
                // Cleared after use, so later opens of other files from previous/next start at the
                // beginning.
                m_dPlayStartPositionInMsec = -1;
            }

            // Restarts the refresh timer and the auto-hide countdown now that duration and media
            // type are known.
            RefreshMediaControlPanel();
            m_bMediaOpened = true;
        }

        private void UpdateMediaControlPanel()
        {
            if (m_bPlayPositionDragStarted || Grid_MediaControlPanel.Visibility != System.Windows.Visibility.Visible)
                return;

            // While playing, the text shows the position; in other states it shows the state name
            // in upper case, e.g. "PAUSED". The bar ratio is position over duration, e.g. 30000 /
            // 120000 ms = 0.25.
            SetProgress(MediaPlayer.CurrentState == MediaElementState.Playing ? FormatTimeSpan(MediaPlayer.Position) : MediaPlayer.CurrentState.ToString().ToUpper(),
                (MediaPlayer.NaturalDuration.HasTimeSpan ? MediaPlayer.Position.TotalMilliseconds / MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds : 0));
        }

        /// <summary>
        /// A negative dProgress, the default, updates only the text and leaves the bar width
        /// unchanged.
        /// </summary>
        void SetProgress(string StrStateInfo, double dProgress = -1)
        {
            TextBlock_CurrentState.Text = StrStateInfo;
            if (dProgress < 0)
                return;

            if (dProgress > 0)
            {
                // Forces layout so ActualWidth of the bar base is current. For example, 0.25 on a
                // 400 px base gives a 100 px filled part.
                Grid_MediaControlPanel.UpdateLayout();
                Border_CurrentPlayPosition.Width = dProgress * Border_PlayPositionBase.ActualWidth;
            }
            else
                Border_CurrentPlayPosition.Width = 0;
        }

        /// <summary>
        /// Fires once a second while the panel is visible. It refreshes the display and hides the
        /// panel only when media is playing and the deadline has passed.
        /// </summary>
        void OnUpdatePlayStatusTimer_Tick(object sender, EventArgs e)
        {
            UpdateMediaControlPanel();
            if (m_AutoHideTime != DateTime.MaxValue)
            {
                if (MediaPlayer.CurrentState == MediaElementState.Playing && DateTime.Now >= m_AutoHideTime)
                {
                    ShowMediaControlPanel(false, true);
                }
            }
        }

        void MediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // Shows the new state at once instead of waiting for the next timer tick.
            TextBlock_CurrentState.Text = MediaPlayer.CurrentState.ToString().ToUpper();
            // Any state change restarts the auto-hide countdown, which the timer honours only
            // while playing.
            ResetAutoHideTime();
        }

        void MediaPlayer_MediaFailed(object sender = null, ExceptionRoutedEventArgs e = null)
        {
            MediaPlayer.Stop();
            // An absolute Uri means a remote source, so the remote folder is asked to close its
            // connections.
            if (MediaPlayer.Source != null && MediaPlayer.Source.IsAbsoluteUri)
                App.RemoteFolder.SendCloseConnectionsRequest();

            TextBlock_TotalTime.Opacity = 0;
            if (m_TIMER_UpdatePlayStatus != null)
                m_TIMER_UpdatePlayStatus.Stop();

            ShowProgressBar(false);
            // Keeps the panel visible so the failure state stays on screen.
            ShowMediaControlPanel(true, true);

            // 刚开始无法接受该格式时，返回上一页面
            if (!m_bMediaOpened)
            {
                // Deferred through the dispatcher so the message box and GoBack run after the
                // current event or navigation handler returns. The message itself is not deferred
                // when the failure happens during playback.
                Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show("无效（未确认或不支持）的格式，或者您的设备已经连接到Zune软件。                                                                          ");
                    if (m_bClosePageOnMediaOpenError)
                    {
                        // GoBack can throw when there is no back entry; that case is swallowed and
                        // the page stays.
                        try { NavigationService.GoBack(); }
                        catch { }
                    }
                });
            }
            else
                MessageBox.Show("Unknown media error during playback.");
        }

        /// <summary>
        /// Showing with animation must set Visible first, because DoMediaControlPanelAni returns
        /// early on a hidden panel. Hiding with animation leaves Collapsed to the hide storyboard's
        /// Completed handler.
        /// </summary>
        void ShowMediaControlPanel(bool bShow, bool bUseAni = true)
        {
            if (bShow)
            {
                if (Grid_MediaControlPanel.Visibility != System.Windows.Visibility.Visible)
                {
                    Grid_MediaControlPanel.Visibility = System.Windows.Visibility.Visible;
                    if (bUseAni)
                    {
                        DoMediaControlPanelAni(true);
                    }
                }
                // Called even when the panel was already visible, so showing also restarts the
                // timer and the countdown.
                RefreshMediaControlPanel();
            }
            else
            {
                // The timer is stopped before the slide-out, so no tick updates or re-hides a
                // panel that is leaving.
                if (m_TIMER_UpdatePlayStatus != null)
                    m_TIMER_UpdatePlayStatus.Stop();

                if (bUseAni)
                {
                    DoMediaControlPanelAni(false);
                }
                else
                    Grid_MediaControlPanel.Visibility = System.Windows.Visibility.Collapsed;

            }
        }

        /// <summary>
        /// Slides the panel vertically through its RenderTransform, which must therefore be a
        /// TranslateTransform. Showing goes from its full height to 0, and hiding goes back.
        /// </summary>
        private void DoMediaControlPanelAni(bool bShow)
        {
            if (Grid_MediaControlPanel.Visibility != System.Windows.Visibility.Visible)
                return;
            // Layout is forced so ActualHeight is valid when the animation endpoints are first
            // captured.
            Grid_MediaControlPanel.UpdateLayout();
            if (bShow)
            {
                // Each storyboard is built once, so its From/To keep the panel height measured the
                // first time it ran.
                if (m_STB_ShowMediaControlPanel == null)
                {
                    DoubleAnimation myDoubleAnimation = new DoubleAnimation()
                    {
                        Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                        From = Grid_MediaControlPanel.ActualHeight,
                        To = 0.0,
                        FillBehavior = FillBehavior.HoldEnd,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    Storyboard.SetTarget(myDoubleAnimation, Grid_MediaControlPanel.RenderTransform);
                    Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(TranslateTransform.YProperty));
                    m_STB_ShowMediaControlPanel = new Storyboard();
                    m_STB_ShowMediaControlPanel.Children.Add(myDoubleAnimation);
                    m_STB_ShowMediaControlPanel.Completed += new EventHandler(MediaControlPanelShow_OnCompleted);
                }
                // HoldEnd keeps the final offset after the storyboard finishes, so the panel stays
                // in or out of view.
                m_STB_ShowMediaControlPanel.Begin();
            }
            else
            {
                if (m_STB_HideMediaControlPanel == null)
                {
                    DoubleAnimation myDoubleAnimation = new DoubleAnimation()
                    {
                        Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                        From = 0.0,
                        To = Grid_MediaControlPanel.ActualHeight,
                        FillBehavior = FillBehavior.HoldEnd,
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    };
                    Storyboard.SetTarget(myDoubleAnimation, Grid_MediaControlPanel.RenderTransform);
                    Storyboard.SetTargetProperty(myDoubleAnimation, new PropertyPath(TranslateTransform.YProperty));
                    m_STB_HideMediaControlPanel = new Storyboard();
                    m_STB_HideMediaControlPanel.Children.Add(myDoubleAnimation);
                    m_STB_HideMediaControlPanel.Completed += new EventHandler(MediaControlPanelHide_OnCompleted);
                }
                m_STB_HideMediaControlPanel.Begin();
            }
        }
        void MediaControlPanelShow_OnCompleted(object sender, EventArgs e)
        {
            // The countdown starts only once the panel has fully slid in.
            ResetAutoHideTime();
        }
        void MediaControlPanelHide_OnCompleted(object sender, EventArgs e)
        {
            // Collapsing here, after the slide-out, lets the animation be seen and makes later
            // taps take the show branch.
            Grid_MediaControlPanel.Visibility = System.Windows.Visibility.Collapsed;

        }

        /// <summary>
        /// Tapping the video area toggles the panel.
        /// </summary>
        private void MediaPlayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Grid_MediaControlPanel.Visibility == System.Windows.Visibility.Collapsed)
            {
                ShowMediaControlPanel(true, true);
                // When paused, the periodic refresh that showing restarted is stopped again,
                // leaving a static panel.
                if (MediaPlayer.CurrentState == MediaElementState.Paused && m_TIMER_UpdatePlayStatus != null)
                    m_TIMER_UpdatePlayStatus.Stop();
            }
            else
            {
                ShowMediaControlPanel(false, true);
            }
        }

        void MediaPlay_PAUSE()
        {
            MediaPlayer.Pause();
            Button_MediaPlay.ImageSource = new BitmapImage(new Uri("/VelroZa;component/Images/player.play.png", UriKind.Relative));
            // Passing false disables auto-hide, so a paused panel stays visible; the timer is
            // stopped afterwards.
            RefreshMediaControlPanel(false);
            if (m_TIMER_UpdatePlayStatus != null)
                m_TIMER_UpdatePlayStatus.Stop();
        }

        /// <summary>
        /// On reaching the end, the button is switched to play and the next media file in the
        /// folder is loaded. If there is none, playback stays paused at the end.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaPlay_PAUSE();
            PlayNextMedia();
        }

        private void OnMediaPlayClick(object sender, RoutedEventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Playing)
            {
                MediaPlay_PAUSE();
            }
            else
            {
                // A file paused at its end is rewound to the start, so pressing play replays it.
                if (MediaPlayer.NaturalDuration.HasTimeSpan && MediaPlayer.Position == MediaPlayer.NaturalDuration)
                    MediaPlayer.Position = TimeSpan.Zero;
                MediaPlay_PLAY();
            }
        }

        private void MediaName_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnMediaPlayClick(sender, null);
        }

        private void OnMediaPrevClick(object sender, RoutedEventArgs e)
        {
            // FileViewer returns a negative index when no earlier media file exists in the current
            // folder.
            int PrevIndex = FileViewer.GetFileIndex_PREV(m_bIsRemoteFile, m_iCurrentFileIndex, FileViewer.ViewerType.media);
            if (PrevIndex >= 0)
            {
                m_iCurrentFileIndex = PrevIndex;
                LoadCurrentMedia();
            }
            else
                MessageBox.Show("未找到以前的媒体文件。                   ");
        }

        /// <summary>
        /// Returns false when there is no next media file; the caller decides whether to tell the
        /// user.
        /// </summary>
        bool PlayNextMedia()
        {
            int NextIndex = FileViewer.GetFileIndex_NEXT(m_bIsRemoteFile, m_iCurrentFileIndex, FileViewer.ViewerType.media);
            if (NextIndex >= 0)
            {
                m_iCurrentFileIndex = NextIndex;
                LoadCurrentMedia();
                return true;
            }
            return false;
        }

        private void OnMediaNextClick(object sender, RoutedEventArgs e)
        {
            if (!PlayNextMedia())
                MessageBox.Show("未找到下一个媒体文件。               ");
        }

        /// <summary>
        /// Maps a touch point to a media time through the seek bar's coordinates. Points left of
        /// the bar give 0 and points past its right edge give the full duration. For example, x =
        /// 100 on a 400 px bar of a 200000 ms file gives 50000 ms. Returns false with
        /// TimeSpan.MinValue when no position can be computed.
        /// </summary>
        bool CalcPlaySeekPosition(UIElement UICtrl, Point poCtrlPixelPos, out TimeSpan PlaySeekPosition)
        {
            PlaySeekPosition = TimeSpan.MinValue;
            if (UICtrl != null)
            {
                Duration TotalDuration = MediaPlayer.NaturalDuration;
                // Reading TimeSpan requires a known duration; the only caller checks HasTimeSpan
                // first.
                if (TotalDuration.TimeSpan > TimeSpan.Zero)
                {
                    // 获取逻辑坐标
                    GeneralTransform mytran = UICtrl.TransformToVisual(Border_PlayPositionBase);
                    if (mytran != null)
                    {
                        var GeoPos = mytran.Transform(poCtrlPixelPos);
                        if (GeoPos.X <= 0)
                        {
                            PlaySeekPosition = TimeSpan.Zero;
                            return true;
                        }
                        if (GeoPos.X >= Border_PlayPositionBase.ActualWidth)
                        {
                            PlaySeekPosition = MediaPlayer.NaturalDuration.TimeSpan;
                            return true;
                        }
                        PlaySeekPosition = TimeSpan.FromMilliseconds(MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds * GeoPos.X / Border_PlayPositionBase.ActualWidth);
                        return true;
                    }
                }
            }
            return false;
        }

        private void ProgressGrid_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Closed)
                return;
            m_bPlayPositionDragStarted = true;
            // MinValue marks that no seek position has been computed yet in this drag.
            m_PlaySeekPosition = TimeSpan.MinValue;
            // The subtle brush marks the bar as being dragged; completing the drag restores the
            // accent brush.
            Border_CurrentPlayPosition.Background = (Brush)Resources["PhoneSubtleBrush"];
            if (!MediaPlayer.CanSeek)
            {
                // Updates only the text, because the default progress of -1 leaves the bar as it
                // is.
                SetProgress("此工具不支持改变播放位置。                                      ");
            }
        }

        TimeSpan m_PlaySeekPosition = TimeSpan.MinValue;
        /// <summary>
        /// During a drag, only the displayed position and bar are updated; the actual seek waits
        /// for the drag to complete.
        /// </summary>
        private void ProgressGrid_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (MediaPlayer.CanSeek)
            {
                Duration TotalDuration = MediaPlayer.NaturalDuration;
                if (TotalDuration.HasTimeSpan)
                    if (CalcPlaySeekPosition(e.OriginalSource as UIElement, e.ManipulationOrigin, out m_PlaySeekPosition))
                        SetProgress(FormatTimeSpan(m_PlaySeekPosition), m_PlaySeekPosition.TotalMilliseconds / MediaPlayer.NaturalDuration.TimeSpan.TotalMilliseconds);
            }
        }

        private void ProgressGrid_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (MediaPlayer.CurrentState == MediaElementState.Closed)
                return;
            m_bPlayPositionDragStarted = false;
            Border_CurrentPlayPosition.Background = (Brush)Resources["PhoneAccentBrush"];
            // The sentinel test skips seeking when no delta produced a position, e.g. a plain tap
            // or non-seekable media.
            if (m_PlaySeekPosition >= TimeSpan.Zero)
            {
                MediaPlayer.Position = m_PlaySeekPosition;
                // Any seek starts playback, even if the media was paused before the drag.
                if (MediaPlayer.CurrentState != MediaElementState.Playing)
                    MediaPlay_PLAY();
            }
        }

        void MediaPlay_PLAY()
        {
            MediaPlayer.Play();
            Button_MediaPlay.ImageSource = new BitmapImage(new Uri("/VelroZa;component/Images/player.pause.png", UriKind.Relative));
            // Refreshing with the default arguments restarts the timer and arms auto-hide for
            // video.
            RefreshMediaControlPanel();
        }

        /// <summary>
        /// Stops the refresh timer while the screen is locked and restarts it, if the panel is
        /// visible, after unlocking.
        /// </summary>
        public void SetScreenLocked(bool bLocked)
        {
            if (bLocked)
            {
                if (m_TIMER_UpdatePlayStatus != null)
                    m_TIMER_UpdatePlayStatus.Stop();
            }
            else
                RefreshMediaControlPanel();
        }

        void ResetAutoHideTime(bool bEnableAutoHide = true)
        {
            // Only video files auto-hide the panel. For example, now + 2500 ms becomes the
            // deadline; audio always gets DateTime.MaxValue.
            if (bEnableAutoHide && IsVideoFile())
                m_AutoHideTime = DateTime.Now + TimeSpan.FromMilliseconds(_CONST_AutoHideWaitTime);
            else
                m_AutoHideTime = DateTime.MaxValue;
        }

        /// <summary>
        /// Runs only while the panel is visible. It re-arms auto-hide, updates the display at once
        /// and then ensures the one-second timer runs; a hidden panel just stops the timer.
        /// </summary>
        private void RefreshMediaControlPanel(bool bEnableAutoHide = true)
        {
            if (Grid_MediaControlPanel.Visibility == System.Windows.Visibility.Visible)
            {
                ResetAutoHideTime(bEnableAutoHide);
                UpdateMediaControlPanel();
                if (m_TIMER_UpdatePlayStatus == null)
                {
                    // Created once with a one-second interval, so the position text changes about
                    // once per second.
                    m_TIMER_UpdatePlayStatus = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1000) };
                    m_TIMER_UpdatePlayStatus.Tick += new EventHandler(OnUpdatePlayStatusTimer_Tick);
                }
                m_TIMER_UpdatePlayStatus.Start();
            }
            else
            {
                if (m_TIMER_UpdatePlayStatus != null)
                    m_TIMER_UpdatePlayStatus.Stop();
            }
        }
    }
}
