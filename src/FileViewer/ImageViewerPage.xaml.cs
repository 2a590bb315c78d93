/*
 * Shows one image file, either from the remote folder by URL or from the local folder in isolated
 * storage, with tap, drag, flick, pinch and hold gestures and previous/next buttons. The index and
 * remote flag come from saved state in OnNavigatedTo or from the query string in Loaded, and
 * LoadCurrentImage turns them into ImageViewer.Source. A remote image reports success or failure
 * later through the ImageOpened and ImageFailed events, while a local image is decoded at once and
 * the handlers are called directly. On success the image is scaled to fit and centred, and each
 * pan, flick or pinch then changes the shared RenderTransform_ImageViewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace VelroZa
{
    public partial class ImageViewerPage : PhoneApplicationPage
    {
        #region values
        /// <summary>
        /// PanImage keeps at least this much of the image inside the page on each side. With a
        /// 480-wide page and a 1000-wide image, X may range from 48 - 1000 = -952 up to 480 - 48 =
        /// 432.
        /// </summary>
        private const double _CONST_PaneImageMarginX = 48.0;
        private const double _CONST_PaneImageMarginY = 48.0;


        /// <summary>
        /// The failure handler reads this flag later, inside its dispatched callback.
        /// LoadCurrentImage overwrites it on every load: it is true for first loads, which close
        /// the page on failure, and false for previous/next, where the page stays open after the
        /// message.
        /// </summary>
        private bool m_bClosePageOnImageOpenError = true;

        /// <summary>
        /// Selects which list m_iCurrentFileIndex points into: App.RemoteFolder.Files when true,
        /// App.LocalFolder.Files when false.
        /// </summary>
        private bool m_bIsRemoteFile;
        private int m_iCurrentFileIndex;

        #endregion

        #region events 

        public ImageViewerPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(ImageViewerPage_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(ImageViewerPage_SizeChanged);
            // The bar stays visible until the open or failure handler hides it.
            ShowProgressBar(true);
        }

        /// <summary>
        /// Passes the current index and remote flag to FileViewer.SaveStates. OnNavigatedTo reads
        /// an index and flag back through FileViewer.LoadStates.
        /// </summary>
        public void SaveStates()
        {
            // save current file and displaypos
            FileViewer.SaveStates(
                m_iCurrentFileIndex, m_bIsRemoteFile, -1.0, true);
        }

        private void ImageViewerPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The image is only visible after a successful open, so nothing is centred while
            // loading or after a failure. Only the translation is reset here; the scale is kept.
            if (ImageViewer.Visibility == System.Windows.Visibility.Visible)
            {
                EnsureImageVisible(true);
            }
        }

        void ImageViewerPage_Loaded(object sender, RoutedEventArgs e)
        {
            ImageViewer.ImageOpened += new EventHandler<RoutedEventArgs>(ImageViewer_ImageOpened);
            ImageViewer.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageViewer_ImageFailed);
            Storyboard_PanImage.Completed += new EventHandler(PanImage_Completed);

            // OnNavigatedTo runs before Loaded, so Source is already set when saved state was
            // restored. The query string is only used when no image is set yet.
            if (ImageViewer.Source == null)
            {
                if (FileViewer.GetFileIndexFromPageQuery(
                    this.NavigationContext.QueryString, out m_iCurrentFileIndex, out m_bIsRemoteFile))
                {
                    LoadCurrentImage(true);
                }
                else
                {
                    // An unreadable query takes the failure path with closing enabled, so the
                    // message is shown and then the page navigates back.
                    m_bClosePageOnImageOpenError = true;
                    ImageViewer_ImageFailed();
                }
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // When no saved state is returned, nothing is loaded here and Loaded falls back to the
            // query string.
            if (FileViewer.LoadStates(out m_iCurrentFileIndex, out m_bIsRemoteFile))
            {
                LoadCurrentImage(true);
            }
        }
        #endregion

        #region routine 

        /// <summary>
        /// Used as the title of the failure message. It returns an empty string when the index is
        /// outside the selected list.
        /// </summary>
        private string GetCurrentFileDisplayName()
        {
            if (m_bIsRemoteFile)
            {
                if ((0 <= m_iCurrentFileIndex) && (m_iCurrentFileIndex < App.RemoteFolder.Files.Count))
                {
                    return App.RemoteFolder.Files[m_iCurrentFileIndex].DisplayName;
                }
            }
            else
            {
                if ((0 <= m_iCurrentFileIndex) && (m_iCurrentFileIndex < App.LocalFolder.Files.Count))
                {
                    return App.LocalFolder.Files[m_iCurrentFileIndex].DisplayName;
                }
            }

            return string.Empty;   // error
        }

        /// <summary>
        /// The return value only says a load was started. A remote image can still fail later
        /// through ImageFailed. An index out of range, or any exception on the local path (missing
        /// file, storage error, undecodable data), is swallowed and ends in ImageViewer_ImageFailed
        /// below.
        /// </summary>
        private bool LoadCurrentImage(bool bClosePageOnImageOpenError = false)
        {
            ShowProgressBar(true);
            m_bClosePageOnImageOpenError = bClosePageOnImageOpenError;

            if (m_bIsRemoteFile)
            {
                if (0 <= m_iCurrentFileIndex && m_iCurrentFileIndex < App.RemoteFolder.Files.Count)
                {
                    // Marks the shown file in the folder list before the image arrives.
                    App.RemoteFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                    this.FileNameTextBlock.Text = App.RemoteFolder.Files[m_iCurrentFileIndex].DisplayName;

                    // The download runs asynchronously; ImageViewer_ImageOpened or
                    // ImageViewer_ImageFailed, attached in Loaded, finishes the load.
                    ImageViewer.Source = new BitmapImage(new Uri(
                        App.RemoteFolder.GetPathAsFullUrl(App.RemoteFolder.Files[m_iCurrentFileIndex].Name), UriKind.Absolute));

                    return true;
                }
            }
            else
            {
                if (0 <= m_iCurrentFileIndex && m_iCurrentFileIndex < App.LocalFolder.Files.Count)
                {
                    try
                    {
                        App.LocalFolder.SetMarkedFileIndex(m_iCurrentFileIndex);
                        this.FileNameTextBlock.Text = App.LocalFolder.Files[m_iCurrentFileIndex].DisplayName;

                        using (IsolatedStorageFile isostore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            try
                            {
                                var bmp = new BitmapImage();

                                using (IsolatedStorageFileStream stream =
                                    isostore.OpenFile(App.LocalFolder.GetAbsLocalPath(App.LocalFolder.Files[m_iCurrentFileIndex].Name), FileMode.Open))
                                {
                                    // Decoding happens here, so bad or unsupported data throws and
                                    // is caught below.
                                    bmp.SetSource(stream);
                                    stream.Close();
                                }

                                ImageViewer.Source = bmp;
                                // Called directly so a local image gets the same sizing,
                                // visibility and progress-bar handling as a remote one.
                                ImageViewer_ImageOpened();

                                return true;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Reached when the index is out of range or the local load threw.
            ImageViewer_ImageFailed();

            return false;
        }

        #endregion

        #region handler 


        /// <summary>
        /// The default parameters let LoadCurrentImage call it directly without event arguments.
        /// </summary>
        void ImageViewer_ImageOpened(object sender = null, RoutedEventArgs e = null)
        {
            InitImageSizeAndPosition();
            ImageViewer.Visibility = System.Windows.Visibility.Visible;
            ShowProgressBar(false);
        }

        void ImageViewer_ImageFailed(object sender = null, ExceptionRoutedEventArgs e = null)
        {
            // Clearing Source makes the display size helpers return 0, and lets Loaded's null
            // check treat the page as having no image.
            ImageViewer.Source = null;

            ShowProgressBar(false);

            // The message and the possible GoBack are deferred until the current handler has
            // returned. The close flag is read when the callback runs, not when it is queued.
            Dispatcher.BeginInvoke(
                () =>
                {
                    MessageBox.Show("Invalid (unrecognized or unsupported) image format.",
                        GetCurrentFileDisplayName(),
                        MessageBoxButton.OK);

                    if (m_bClosePageOnImageOpenError)
                    {
                        try
                        {
                            // Any exception from GoBack is ignored, and the page then stays open.
                            this.NavigationService.GoBack();
                        }
                        catch
                        {
                        }
                    }
                }
            );
        }

        private void ShowProgressBar(bool bShow)
        {
            if (bShow)
            {
                // The indeterminate animation runs only while the bar is shown.
                LoadingProgressBar.IsIndeterminate = true;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                LoadingProgressBar.IsIndeterminate = false;
                LoadingProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        #endregion

        #region ImageViewer view 

        private double ImageViewer_DisplayWidth()
        {
            double result = 0.0;

            if (ImageViewer.Source != null)
            {
                // The on-screen width is the pixel width times the current scale. For example, 800
                // px at scale 0.6 gives 480. The cast relies on Source being a BitmapImage, the
                // only kind this page sets.
                result = ((BitmapImage)ImageViewer.Source).PixelWidth * RenderTransform_ImageViewer.ScaleX;
            }

            return result;
        }

        private double ImageViewer_DisplayHeight()
        {
            double result = 0.0;

            if (ImageViewer.Source != null)
            {
                result = ((BitmapImage)ImageViewer.Source).PixelHeight * RenderTransform_ImageViewer.ScaleY;
            }

            return result;
        }

        /// <summary>
        /// Fits the image to the page along one axis and then centres it. In portrait only the
        /// width is fitted, and in landscape only the height, so the other side may still overflow.
        /// The image is only ever shrunk: the scale stays 1 when the image already fits. For
        /// example, a 1200x900 image on a 480x800 page gets scale 480/1200 = 0.4, is shown at
        /// 480x360, and is centred at X 0, Y (800 - 360)/2 = 220.
        /// </summary>
        private void InitImageSizeAndPosition()
        {
            if (ImageViewer.Source == null || !(ImageViewer.Source is BitmapImage))
            {
                return;
            }

            double scale = 1.0;
            var imgsize = new Point(((BitmapImage)ImageViewer.Source).PixelWidth, ((BitmapImage)ImageViewer.Source).PixelHeight);

            // A zero-size bitmap would give a division by zero in the scale below.
            if (imgsize.X <= 0.0 || imgsize.Y <= 0.0)
            {
                return;
            }

            if (LayoutRoot.ActualHeight > LayoutRoot.ActualWidth)
            {
                if (LayoutRoot.ActualWidth < imgsize.X)
                {
                    scale = LayoutRoot.ActualWidth / imgsize.X;
                }
            }
            else
            {
                if (LayoutRoot.ActualHeight < imgsize.Y)
                {
                    scale = LayoutRoot.ActualHeight / imgsize.Y;
                }
            }

            RenderTransform_ImageViewer.ScaleX = RenderTransform_ImageViewer.ScaleY = scale;

            EnsureImageVisible(true);
        }

        private void OnImageViewerGesture_Begin(object sender, GestureEventArgs e)
        {
            // Each new gesture turns dragging back on after a flick turned it off.
            m_bSkipDrag = false;
        }

        private void OnLayoutRootGesture_Tap(object sender, GestureEventArgs e)
        {
            // The application bar and the file name panel are toggled together, so both are hidden
            // or both are shown.
            ApplicationBar.IsVisible = !ApplicationBar.IsVisible;
            FileNameBorderPanel.Visibility = (FileNameBorderPanel.Visibility == System.Windows.Visibility.Visible ?
                System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
        }

        private void OnLayoutRootGesture_Hold(object sender, GestureEventArgs e)
        {
            // A long press resets to the fitted size and centred position.
            InitImageSizeAndPosition();
        }


        private void OnImageViewerGesture_DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            // Drag moves follow the finger without bounds; the position is only clamped when the
            // drag completes.
            if (!m_bSkipDrag)
            {
                RenderTransform_ImageViewer.TranslateX += e.HorizontalChange;
                RenderTransform_ImageViewer.TranslateY += e.VerticalChange;
            }
        }

        private void OnImageViewerGesture_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            if (!m_bSkipDrag)
            {
                EnsureImageVisible();
            }
        }

        /// <summary>
        /// Clamps one axis given the translation, the displayed size and the page size. An image
        /// larger than the page may move left only until its far edge meets the page edge, and a
        /// positive offset snaps back to 0. An image that fits may not go negative, and may not
        /// overflow the far edge. Example: size 1000, page 480, value -600 gives -600 + 1000 = 400
        /// &lt; 480, so the result is -520. Size 300, page 480, value 250 gives 550 &gt; 480, so
        /// the result is 180.
        /// </summary>
        private double AdjustTranslateValue(double dNewValue, double dActualSrc, double dMaxDest)
        {
            if (dNewValue < 0)
            {
                if (dActualSrc > dMaxDest)
                {
                    if ((dNewValue + dActualSrc) < dMaxDest)
                    {
                        return dMaxDest - dActualSrc;
                    }
                }
                else
                {
                    return 0.0;
                }
            }
            else
            {
                if (dActualSrc > dMaxDest)
                {
                    return 0.0;
                }
                else if ((dNewValue + dActualSrc) > dMaxDest)
                {
                    return dMaxDest - dActualSrc;
                }
            }

            return dNewValue;
        }

        private void OnImageViewerGesture_Flick(object sender, FlickGestureEventArgs e)
        {
            Image img = sender as Image;
            if (img == ImageViewer)
            {
                // Drag events that arrive after the flick are ignored, so they cannot fight the
                // pan animation.
                m_bSkipDrag = true;
                // The flick target is the current offset plus one fifth of the velocity. For
                // example, a velocity of 1500 moves the image 300 further.
                PanImage(RenderTransform_ImageViewer.TranslateX + e.HorizontalVelocity / 5, RenderTransform_ImageViewer.TranslateY + e.VerticalVelocity / 5);
            }
        }

        private void PanImage(double dTranslateX, double dTranslateY)
        {
            var minX = _CONST_PaneImageMarginX - ImageViewer_DisplayWidth();
            var maxX = LayoutRoot.ActualWidth - _CONST_PaneImageMarginX;
            var minY = _CONST_PaneImageMarginY - ImageViewer_DisplayHeight();
            var maxY = LayoutRoot.ActualHeight - _CONST_PaneImageMarginY;

            // A pan still running is finished first, so the new targets replace a completed
            // animation.
            if (Storyboard_PanImage.GetCurrentState() == ClockState.Active)
            {
                Storyboard_PanImage.SkipToFill(); 
            }

            if (dTranslateX > maxX)
            {
                dTranslateX = maxX;
            }
            else if (dTranslateX < minX)
            {
                dTranslateX = minX;
            }

            if (dTranslateY > maxY)
            {
                dTranslateY = maxY;
            }
            else if (dTranslateY < minY)
            {
                dTranslateY = minY;
            }

            // When the clamped target equals the current position, no animation is started, and so
            // PanImage_Completed does not run.
            if (dTranslateX == RenderTransform_ImageViewer.TranslateX &&
                dTranslateY == RenderTransform_ImageViewer.TranslateY)
            {
                return;
            }

            HorzPanAnimation.To = dTranslateX;
            VertPanAnimation.To = dTranslateY;
            Storyboard_PanImage.Begin();
        }

        void PanImage_Completed(object sender, EventArgs e)
        {
            // After the loose 48-unit bounds of PanImage, the image snaps to the tighter edges of
            // AdjustTranslateValue.
            EnsureImageVisible(false);
        }

        private void EnsureImageVisible(bool bMoveToCenter = false)
        {
            if (bMoveToCenter)
            {
                // Centring uses the displayed size. A 480x360 image on a 480x800 page gives X 0, Y
                // 220. An image larger than the page gets negative offsets that centre it on its
                // middle.
                RenderTransform_ImageViewer.TranslateX = (LayoutRoot.ActualWidth - ImageViewer_DisplayWidth()) / 2.0;
                RenderTransform_ImageViewer.TranslateY = (LayoutRoot.ActualHeight - ImageViewer_DisplayHeight()) / 2.0;
            }
            else
            {
                RenderTransform_ImageViewer.TranslateX = AdjustTranslateValue(
                    RenderTransform_ImageViewer.TranslateX, ImageViewer_DisplayWidth(), LayoutRoot.ActualWidth);
                RenderTransform_ImageViewer.TranslateY = AdjustTranslateValue(
                    RenderTransform_ImageViewer.TranslateY, ImageViewer_DisplayHeight(), LayoutRoot.ActualHeight);
            }
        }

        /// <summary>
        /// Holds the scale at the start of a pinch. PinchDelta multiplies this value, not the
        /// latest scale, by the distance ratio, so the ratio is not applied again on each event.
        /// </summary>
        private double m_dPinchInitScale = 1.0;
        /// <summary>
        /// Set by a flick and cleared at the start of each gesture, so drags are ignored from a
        /// flick until the next gesture begins.
        /// </summary>
        private bool m_bSkipDrag;

        private void OnImageViewerGesture_PinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            m_dPinchInitScale = RenderTransform_ImageViewer.ScaleX;
        }

        private void OnImageViewerGesture_PinchDelta(object sender, PinchGestureEventArgs e)
        {
            // The same factor is set on both axes to keep the aspect ratio. For example, a start
            // scale of 0.5 with a ratio of 1.6 gives 0.8.
            RenderTransform_ImageViewer.ScaleX = RenderTransform_ImageViewer.ScaleY = m_dPinchInitScale * e.DistanceRatio;
            EnsureImageVisible();
        }

        #endregion

        #region application bar 

        private void AppBar_OnAutoSize(object sender, EventArgs e)
        {
            InitImageSizeAndPosition();
        }

        private void AppBar_OnPrev(object sender, EventArgs e)
        {
            // A negative result means there is no earlier image, and the current index is left
            // unchanged.
            int iNewFileIndex = FileViewer.GetFileIndex_PREV(
                m_bIsRemoteFile, m_iCurrentFileIndex, FileViewer.ViewerType.image);
            if (iNewFileIndex >= 0)
            {
                m_iCurrentFileIndex = iNewFileIndex;
                // Loaded without page closing, so a failed image shows the message but the viewer
                // stays open.
                LoadCurrentImage();
            }
            else
            {
                MessageBox.Show("Previous image file not found.");
            }
        }

        private void AppBar_OnNext(object sender, EventArgs e)
        {
            // A negative result means there is no later image, and the current index is left
            // unchanged.
            int iNewFileIndex = FileViewer.GetFileIndex_NEXT(
                m_bIsRemoteFile, m_iCurrentFileIndex, FileViewer.ViewerType.image);
            if (iNewFileIndex >= 0)
            {
                m_iCurrentFileIndex = iNewFileIndex;
                LoadCurrentImage();
            }
            else
            {
                MessageBox.Show("Next image file not found.");
            }
        }

        #endregion

    }
}
