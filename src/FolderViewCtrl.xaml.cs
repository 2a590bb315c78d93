/*
 * Implements a Windows Phone folder browser that slides its content sideways with
 * TranslateTransform offsets. PathContentPanel holds a file list and a subfolder list side by
 * side, and PathCaptionPanel shows the breadcrumb path. While a finger drags, both offsets are set
 * directly; on release a storyboard held in m_STB_MoveContent animates them to the resting offsets
 * of the file view or the subfolder view. Moving into a subfolder, up to an ancestor or across to
 * a sibling sets a new path on the bound ZenteTroData_FolderBase, slides the old content away,
 * asks the folder to refresh, and brings content back in from OnContentLoaded. File tasks are
 * started on the folder with a completion callback, and CleanupAfterFileTask either edits the
 * bound lists in place or refreshes. Many public members use m_BindedFolderData without a null
 * check, so BindFolderData has to be called before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using GestureEventArgs = Microsoft.Phone.Controls.GestureEventArgs;

namespace VelroZa
{
    public partial class FolderViewCtrl : UserControl
    {
        /// <summary>
        /// Raised with the list box as sender when a list item is held, or when the right half of
        /// an item is tapped; the args carry the ListBoxItem.
        /// </summary>
        public event ItemContextMenuEventHandler OnItemContextMenu;
        /// <summary>
        /// Raised through the dispatcher when the progress bar or the file-task panel is hidden,
        /// just before hit testing on LayoutRoot is turned back on.
        /// </summary>
        public event EventHandler OnUpdateAppBar;

        /// <summary>
        /// Length of a full pane slide in milliseconds; a snap back after a short drag uses half of
        /// it.
        /// </summary>
        private const double MoveContent_AniDuration = 610;

        // Fields

        private ZenteTroData_FolderBase m_BindedFolderData = null;
        /// <summary>
        /// True while the subfolder list is the pane in view (content offset -ActualWidth), false
        /// for the file list (offset 0).
        /// </summary>
        private bool m_bIsSubfolderView = false;
        /// <summary>
        /// Set by GotoPrevFolder so that MoveContent_OnCompleted refreshes the folder only after
        /// the old content has slid off screen.
        /// </summary>
        private bool m_bDelayRefreshContent = false;
        /// <summary>
        /// Set in the Loaded handler to the width plus the height of the subfolders caption text.
        /// </summary>
        private double m_dSubfolderCaptionCtrlWidth = 0;
        /// <summary>
        /// The popup that is open, if any, so that HandleBackButtonPress can send the back key to
        /// it first.
        /// </summary>
        private PopupDialogBase m_PopupDlg = null;

        /// <summary>
        /// X offsets of the caption and content transforms taken when a drag starts; deltas are
        /// added to them, and a cancelled move animates back to them.
        /// </summary>
        private struct DragStartOffset
        {
            public double CAPTION;
            public double CONTENT;
        };

        /// <summary>
        /// Written in LayoutRoot_ManipulationStarted and read by the delta, completed and cancel
        /// handlers.
        /// </summary>
        private DragStartOffset m_DragStartOffset;
        /// <summary>
        /// The pane animation that is running, or null. CreateAnimation returns null unless this
        /// field is set, and each user finishes an earlier animation with SkipToFill before
        /// starting a new one.
        /// </summary>
        private Storyboard m_STB_MoveContent = null;
        /// <summary>
        /// Indeterminate bar created in ShowProgressBar(true) and removed again in
        /// ShowProgressBar(false).
        /// </summary>
        private PerformanceProgressBar m_ProgressBarCtrl = null;

        // Properties

        public bool IsSubfolderView
        {
            // Read-only; set by RefreshLayout, the move methods and the navigation methods.
            get { return m_bIsSubfolderView; }
        }

        // Constructor

        public FolderViewCtrl()
        {
            InitializeComponent();
            // Sizes and offsets depend on ActualWidth and ActualHeight, which are only known after
            // layout, so they are set in these handlers and not in the constructor.
            Loaded += FolderViewCtrl_Loaded;
            SizeChanged += FolderViewCtrl_SizeChanged;
        }

        private void FolderViewCtrl_Loaded(object sender, RoutedEventArgs e)
        {
            // Updates the caption text before measuring it, so that the ActualWidth read below
            // belongs to the new text.
            PathInfoText_SUBFOLDERS.Text = String.Format("{0} ", DefaultValues.DisplayText_PathSeparatorChar) + DefaultValues.DisplayText_Subfolders;
            PathInfoText_SUBFOLDERS.UpdateLayout();
            m_dSubfolderCaptionCtrlWidth = PathInfoText_SUBFOLDERS.ActualWidth + PathInfoText_SUBFOLDERS.ActualHeight;

            // If the folder has not loaded yet, the content is parked two widths to the left;
            // OnContentLoaded then animates it from there to its resting place.
            if (m_BindedFolderData != null && !m_BindedFolderData.IsLoaded())
            {
                PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, -2 * LayoutRoot.ActualWidth);
            }
        }

        private void FolderViewCtrl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Puts the subfolder list one full width to the right of the file list inside
            // PathContentPanel. This is why a content offset of 0 shows files and an offset of
            // -ActualWidth shows subfolders.
            SubfolderListBox.RenderTransform.SetValue(TranslateTransform.XProperty, LayoutRoot.ActualWidth);

            // Applies the current pane's resting offsets again for the new width; RefreshLayout
            // uses the same values.
            if (m_bIsSubfolderView)
            {
                PathCaptionPanel.RenderTransform.SetValue(TranslateTransform.XProperty, -1.0 * GetPathInfoBaseWidth());
                PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, -1 * LayoutRoot.ActualWidth);
            }
            else
            {
                PathCaptionPanel.RenderTransform.SetValue(TranslateTransform.XProperty, LayoutRoot.ActualWidth - GetPathInfoBaseWidth());
                PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, 0.0);
            }

            FileListBox.Width = SubfolderListBox.Width = LayoutRoot.ActualWidth;

            // Top of the lists in LayoutRoot coordinates. Both lists fill the space from there to
            // the bottom, clamped at 0. For example, a root 800 high with lists starting at y 180
            // gives lists 620 high.
            Point TL = FileListBox.TransformToVisual(LayoutRoot).Transform(new Point(0, 0));
            FileListBox.Height = SubfolderListBox.Height =
                (LayoutRoot.ActualHeight > TL.Y ? (LayoutRoot.ActualHeight - TL.Y) : 0);
        }

        /// <summary>
        /// Hooks OnContentLoaded to the folder's content event, fills in the path text, and opens
        /// on the subfolder list only when the folder is already loaded and its
        /// start-with-subfolders flag is set; otherwise it opens on the file list.
        /// </summary>
        public void BindFolderData(ZenteTroData_FolderBase FolderData)
        {
            m_BindedFolderData = FolderData;
            this.DataContext = FolderData;
            m_BindedFolderData.OnContentLoaded += OnContentLoaded;
            this.UpdatePathInfo();
            this.RefreshLayout(m_BindedFolderData.IsLoaded() && m_BindedFolderData.IsFlagSet_StartWithSubfolderList());
        }

        public void SetPageTitle(String StrTitle)
        {
            PageTitle.Text = StrTitle;
        }

        /// <summary>
        /// The label changes the caption layout, so the path text is rebuilt and the view is reset
        /// to the file pane with offsets for the new widths.
        /// </summary>
        public void SetFolderAccentLabel(String StrLabel)
        {
            FolderAccentLabel.Text = StrLabel;
            if (m_BindedFolderData != null)
            {
                UpdatePathInfo();
                RefreshLayout(false);
            }
        }

        /// <summary>
        /// Splits the path into PREV, which holds every element but the last with separators, and
        /// CURRENT, which holds the last element. For elements [A, B, C], PREV is the root text
        /// followed by " s A", " s B" and a final " s" (s is the separator char; the trailing space
        /// is trimmed), and CURRENT is C. For [A], PREV is the root text plus " s". With no
        /// elements, PREV is empty and CURRENT is the root text.
        /// </summary>
        private void UpdatePathInfo()
        {
            String[] PathElements = m_BindedFolderData.GetPathElements();
            if (PathElements != null && PathElements.Count() > 0)
            {
                String StrSep = String.Format(" {0} ", DefaultValues.DisplayText_PathSeparatorChar);
                int iCount = PathElements.Count() - 1;
                String StrText = DefaultValues.DisplayText_RootPath;
                for (int i=0; i<iCount; i++)
                {
                    StrText = StrText + StrSep + PathElements[i];
                }
                PathInfoText_PREV.Text =
                    (StrText + StrSep.TrimEnd(' '));
                PathInfoText_CURRENT.Text = PathElements[iCount];
            }
            else
            {
                PathInfoText_PREV.Text = String.Empty;
                PathInfoText_CURRENT.Text = DefaultValues.DisplayText_RootPath;
            }

            PathInfoText_SUBFOLDERS.Opacity = 1.0;
        }

        /// <summary>
        /// Jumps without animation to the resting offsets of the pane that was asked for.
        /// UpdateLayout comes first so that GetPathInfoBaseWidth reads widths for the current
        /// caption text.
        /// </summary>
        public void RefreshLayout(bool bInitSubfolderViewState)
        {
            m_bIsSubfolderView = bInitSubfolderViewState;
            PathCaptionPanel.UpdateLayout();
            if (m_bIsSubfolderView)
            {
                PathCaptionPanel.RenderTransform.SetValue(TranslateTransform.XProperty, -1.0 * GetPathInfoBaseWidth());
                PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, -1.0 * LayoutRoot.ActualWidth);
            }
            else
            {
                PathCaptionPanel.RenderTransform.SetValue(TranslateTransform.XProperty, LayoutRoot.ActualWidth - GetPathInfoBaseWidth());
                PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, 0.0);
            }
        }

        /// <summary>
        /// Returns true when the back press was used by an open popup. If the popup's own handler
        /// does not take the press, the popup is closed and forgotten; the press is still reported
        /// as handled.
        /// </summary>
        public bool HandleBackButtonPress()
        {
            if (m_PopupDlg != null)
            {
                if (!m_PopupDlg.HandleBackButtonPress())
                {
                    m_PopupDlg.Hide();
                    m_PopupDlg = null;
                }
                return true;
            }
            return false;
        }

        // Manipulation of Content

        private void LayoutRoot_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // Jumps any running slide to its end values so that the offsets read next are settled
            // ones, and so that an animation still holding its end value does not fight the drag.
            if (m_STB_MoveContent != null)
            {
                m_STB_MoveContent.SkipToFill();
                m_STB_MoveContent = null;
            }

            m_DragStartOffset.CAPTION = (double)(PathCaptionPanel.RenderTransform.GetValue(TranslateTransform.XProperty));
            m_DragStartOffset.CONTENT = (double)(PathContentPanel.RenderTransform.GetValue(TranslateTransform.XProperty));
        }

        private void LayoutRoot_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // The caption moves at half the finger's speed and the content at full speed. For
            // example, a drag of -200 moves the caption by -100 and the content by -200 from their
            // start offsets.
            double dX1 = m_DragStartOffset.CAPTION + e.CumulativeManipulation.Translation.X / 2.0;
            PathCaptionPanel.RenderTransform.SetValue(TranslateTransform.XProperty, dX1);

            double dX2 = m_DragStartOffset.CONTENT + e.CumulativeManipulation.Translation.X;
            PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, dX2);
            e.Handled = true;
        }

        private void LayoutRoot_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // A manipulation with no translation at all, such as a tap, leaves the panes alone.
            if (e.TotalManipulation.Translation.X == 0 && e.TotalManipulation.Translation.Y == 0) return;
            // If neither transform moved from its start offset, there is nothing to settle.
            if (m_DragStartOffset.CAPTION == (double)(PathCaptionPanel.RenderTransform.GetValue(TranslateTransform.XProperty))
                && m_DragStartOffset.CONTENT == (double)(PathContentPanel.RenderTransform.GetValue(TranslateTransform.XProperty)))
                return;

            // A fling decides by the sign of its horizontal velocity. A leftward fling shows
            // subfolders, and a rightward fling shows files or goes up a folder. Only an exact 0
            // velocity falls through to the distance test.
            if (e.FinalVelocities != null)
            {
                if (e.FinalVelocities.LinearVelocity.X < 0)
                {
                    MoveContent_LEFT();
                    return;
                }
                if (e.FinalVelocities.LinearVelocity.X > 0)
                {
                    MoveContent_RIGHT();
                    return;
                }
            }

            // With no velocity, a drag shorter than half the width snaps back. With a width of
            // 480, a 200 drag is cancelled, and a 260 drag to the right calls MoveContent_RIGHT.
            if (Math.Abs(e.TotalManipulation.Translation.X) < LayoutRoot.ActualWidth / 2)
            {
                MoveContent_CANCEL();
                return;
            }

            if (e.TotalManipulation.Translation.X > 0)
            {
                MoveContent_RIGHT();
            }
            else
            {
                MoveContent_LEFT();
            }
        }

        private void MoveContent_CANCEL()
        {
            // Animates both panels back to where the drag started, taking half the normal
            // duration; the default completion handler then hides the progress bar.
            AnimateMoveContent(m_DragStartOffset.CAPTION, m_DragStartOffset.CONTENT, null, MoveContent_AniDuration / 2);
        }

        /// <summary>
        /// Clears the delayed-refresh flag before calling Refresh, so the next
        /// MoveContent_OnCompleted does not refresh again. The bar shown here is hidden by
        /// CleanupAfterViewPaneChange at the end of OnContentLoaded or its animation.
        /// </summary>
        public void RefreshContent()
        {
            ShowProgressBar(true);
            m_bDelayRefreshContent = false;
            m_BindedFolderData.Refresh();
        }

        /// <summary>
        /// Handler for the folder's content-loaded event. It parks the content two widths to the
        /// left unless it already sits at its target, and then slides it to 0 (files) or
        /// -ActualWidth (subfolders) while moving the caption to its resting offset for the new
        /// path text. For example, with a width of 480 in subfolder view at -480, the content stays
        /// put and only the caption is animated.
        /// </summary>
        public void OnContentLoaded(object sender, EventArgs e)
        {
            double dCaptionAniTarget;
            double CONTENT_POS = -2 * LayoutRoot.ActualWidth;
            double CONTENT_POS_Next = 0;
            double CONTENT_POS_Now = (double)PathContentPanel.RenderTransform.GetValue(TranslateTransform.XProperty);

            // The path text has to be updated and laid out before GetPathInfoBaseWidth is read for
            // the caption target.
            this.UpdatePathInfo();
            PathCaptionPanel.UpdateLayout();

            if (m_bIsSubfolderView)
            {
                CONTENT_POS_Next = -1 * LayoutRoot.ActualWidth;
                if (CONTENT_POS_Next == CONTENT_POS_Now)
                {
                    CONTENT_POS = CONTENT_POS_Now;
                }
                dCaptionAniTarget = -1.0 * GetPathInfoBaseWidth();
            }
            else
            {
                if (CONTENT_POS_Now == 0)
                {
                    CONTENT_POS = 0;
                }
                dCaptionAniTarget = LayoutRoot.ActualWidth - GetPathInfoBaseWidth();
            }

            PathContentPanel.RenderTransform.SetValue(TranslateTransform.XProperty, CONTENT_POS);

            // If neither panel needs to move, no storyboard starts, so the cleanup that its
            // completion handler would do is done here.
            if (AnimateMoveContent(dCaptionAniTarget, CONTENT_POS_Next, null, MoveContent_AniDuration))
            {
                return;
            }

            CleanupAfterViewPaneChange();
        }

        /// <summary>
        /// Default completion for pane slides. It unhooks itself from the finished storyboard and
        /// either starts the refresh that GotoPrevFolder put off or hides the progress bar.
        /// </summary>
        private void MoveContent_OnCompleted(object sender, EventArgs e)
        {
            if (sender as Storyboard != null) (sender as Storyboard).Completed -= MoveContent_OnCompleted;
            m_STB_MoveContent = null;
            if (m_bDelayRefreshContent)
            {
                RefreshContent();
            }
            else
            {
                CleanupAfterViewPaneChange();
            }
        }

        private void CleanupAfterViewPaneChange()
        {
            ShowProgressBar(false);
        }

        /// <summary>
        /// Caption panel width minus the subfolders caption and its margin. A caption offset of
        /// ActualWidth minus this value makes that leading part end at the right screen edge; an
        /// offset of minus this value moves it just off the left edge. For example, a panel 700
        /// wide, a caption 150 wide and a margin of 12 give 538: -58 in file view and -538 in
        /// subfolder view (width 480).
        /// </summary>
        private double GetPathInfoBaseWidth()
        {
            return PathCaptionPanel.ActualWidth - (PathInfoText_SUBFOLDERS.ActualWidth + DefaultValues.SubfolderLeftCaptionMargin);
        }

        private void MoveContent_LEFT() //ShowSubfolders
        {
            // Already on the subfolder pane, so a left swipe has no further pane to show and snaps
            // back.
            if (m_bIsSubfolderView)
            {
                MoveContent_CANCEL();
                return;
            }
            m_bIsSubfolderView = true;
            if (m_STB_MoveContent != null)
            {
                m_STB_MoveContent.SkipToFill();
                m_STB_MoveContent = null;
            }

            AnimateMoveContent(-1.0 * GetPathInfoBaseWidth(), -1.0 * LayoutRoot.ActualWidth);
        }

        /// <summary>
        /// From the subfolder pane this returns to the file pane. From the file pane it goes up one
        /// folder, and at the root it snaps back because GotoPrevFolder returns false there.
        /// </summary>
        private void MoveContent_RIGHT() //ShowFiles
        {
            if (m_STB_MoveContent != null)
            {
                m_STB_MoveContent.SkipToFill();
                m_STB_MoveContent = null;
            }

            if (m_bIsSubfolderView)
            {
                m_bIsSubfolderView = false;
                AnimateMoveContent(LayoutRoot.ActualWidth - this.GetPathInfoBaseWidth(), 0);
                return;
            }

            if (!GotoPrevFolder()) MoveContent_CANCEL();
        }

        /// <summary>
        /// Builds one eased slide for the running move storyboard. From is read from the property's
        /// current value, so a slide starts where a drag left off, and HoldEnd keeps the final
        /// offset once it ends. It returns null unless AnimateMoveContent has already set
        /// m_STB_MoveContent.
        /// </summary>
        public DoubleAnimation CreateAnimation(DependencyObject TargetObj, DependencyProperty TargetProp, double dToValue, double dDuration = MoveContent_AniDuration)
        {
            if (m_STB_MoveContent == null)
            {
                return null;
            }

            DoubleAnimation ANI = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(dDuration)),
                From = Convert.ToDouble(TargetObj.GetValue(TargetProp)),
                To = dToValue,
                FillBehavior = FillBehavior.HoldEnd,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            Storyboard.SetTarget(ANI, TargetObj);
            Storyboard.SetTargetProperty(ANI, new PropertyPath(TargetProp));
            return ANI;
        }

        /// <summary>
        /// With bUpdateHitTestState false, hit testing and the app bar are left as they are; the
        /// sibling-folder popup uses this because it is about to cover the page.
        /// </summary>
        public void ShowProgressBar(bool bShow, bool bUpdateHitTestState = true)
        {
            if (bShow)
            {
                if (bUpdateHitTestState)
                {
                    LayoutRoot.IsHitTestVisible = false;
                    AppUtil.EnableCurrentAppBar(false);
                }

                // A bar that already exists is reused, so repeated calls add only one control.
                if (m_ProgressBarCtrl != null)
                {
                    m_ProgressBarCtrl.IsIndeterminate = true;
                    return;
                }

                m_ProgressBarCtrl = new PerformanceProgressBar { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Center };
                if (m_ProgressBarCtrl != null)
                {
                    // Placed in grid row 3 of LayoutRoot.
                    Grid.SetRow(m_ProgressBarCtrl, 3);
                    LayoutRoot.Children.Add(m_ProgressBarCtrl);
                }
            }
            else
            {
                if (m_ProgressBarCtrl != null)
                {
                    m_ProgressBarCtrl.IsIndeterminate = false;
                    m_ProgressBarCtrl.Visibility = Visibility.Collapsed;
                    LayoutRoot.Children.Remove(m_ProgressBarCtrl);
                    m_ProgressBarCtrl = null;
                }
                if (bUpdateHitTestState)
                {
                    if (OnUpdateAppBar != null)
                    {
                        // Input is turned back on inside the dispatched call, after subscribers
                        // have updated the app bar; with no subscriber it is turned on at once.
                        LayoutRoot.Dispatcher.BeginInvoke(() =>
                        {
                            OnUpdateAppBar(this, null);
                            LayoutRoot.IsHitTestVisible = true;
                        });
                        return;
                    }

                    LayoutRoot.IsHitTestVisible = true;
                }
            }
        }

        // helper for tap and holds
        private ListBoxItem FindListBoxItemFromPosition(ListBox TargetListBox, Point poScreenPos)
        {
            if ( TargetListBox == null ) return null;

            PhoneApplicationFrame VisualRoot = Application.Current.RootVisual as PhoneApplicationFrame;

            // LandscapeLeft maps (x, y) to (frame ActualWidth - y, x): a 90 degree turn about (0,
            // ActualWidth) followed by subtracting ActualWidth from Y. LandscapeRight maps (x, y)
            // to (y, frame ActualHeight - x) in the same way. For example, with ActualWidth 480,
            // LandscapeLeft turns (100, 50) into (430, 100).
            if ( VisualRoot.Orientation == PageOrientation.LandscapeLeft || VisualRoot.Orientation == PageOrientation.LandscapeRight )
            {
                RotateTransform ROT = new RotateTransform();
                if (VisualRoot.Orientation == PageOrientation.LandscapeLeft)
                {
                    ROT.Angle = 90;
                    ROT.CenterX = 0;
                    ROT.CenterY = VisualRoot.ActualWidth;
                    poScreenPos = ROT.Transform(poScreenPos);
                    poScreenPos.Y -= ROT.CenterY;
                }
                else
                {
                    ROT.Angle = -90;
                    ROT.CenterX = VisualRoot.ActualHeight;
                    ROT.CenterY = 0;
                    poScreenPos = ROT.Transform(poScreenPos);
                    poScreenPos.X -= ROT.CenterX;
                }
            }

            // Returns the first ListBoxItem in the order the hit test yields, or null if there is
            // none.
            IEnumerable<UIElement> Results = VisualTreeHelper.FindElementsInHostCoordinates(poScreenPos, TargetListBox);
            int iCount = Results.Count();
            if (iCount > 0)
            {
                UIElement ui;
                ListBoxItem lbi = null;
                for (int i = 0; i < iCount; i++)
                {
                    ui = Results.ElementAt(i);
                    if (lbi == null && ui is ListBoxItem)
                    {
                        lbi = ui as ListBoxItem;
                        break;
                    }
                }
                return lbi;
            }

            return null;
        }

        /////////////////////////
        // File ListBox Events //
        /////////////////////////

        private void OnTapGesture_FILE(object sender, GestureEventArgs e)
        {
            ListBoxItem lbi = this.FindListBoxItemFromPosition(FileListBox, e.GetPosition(null));
            if (lbi == null) return;

            // Context Menu
            if (e.GetPosition(lbi).X > lbi.ActualWidth / 2)
            {
                if (OnItemContextMenu != null)
                {
                    OnItemContextMenu(FileListBox, new ItemContextMenuEventArgs(lbi));
                    return;
                }
            }

            ZenteTroDataItem_FILE FileData = lbi.Content as ZenteTroDataItem_FILE;
            // Flips the tapped file's selection through the folder, which keeps track of the
            // selected files.
            m_BindedFolderData.TrackSelectedFiles(FileData, !FileData.IsSelected);
        }

        //////////////////////////////
        // Subfolder ListBox Events //
        //////////////////////////////

        private void OnTapGesture_SUBFOLDER(object sender, GestureEventArgs e)
        {
            ListBoxItem lbi = this.FindListBoxItemFromPosition(SubfolderListBox, e.GetPosition(null));
            if (lbi == null) return;

            // Context Menu
            if (e.GetPosition(lbi).X > lbi.ActualWidth / 2)
            {
                if (OnItemContextMenu != null)
                {
                    OnItemContextMenu(SubfolderListBox, new ItemContextMenuEventArgs(lbi));
                    return;
                }
            }

            ZenteTroDataItem_FILE SubfolderItem = lbi.Content as ZenteTroDataItem_FILE;
            // GotoSubfolder changes the folder's path; if it refuses, nothing else happens.
            if (m_BindedFolderData == null || !m_BindedFolderData.GotoSubfolder(SubfolderItem.Name, false)) return;

            SubfolderItem.IsSelected = true;
            lbi.UpdateLayout();

            ShowProgressBar(true);

            // The new folder opens on its file pane. The caption slides fully off to the left, and
            // the content moves to -2 widths after a 210 ms delay. GotoSubfolderAni_Completed then
            // refreshes, and OnContentLoaded brings the new content in.
            m_bIsSubfolderView = false;
            if (!AnimateMoveContent(-1 * PathCaptionPanel.ActualWidth, -2 * LayoutRoot.ActualWidth, GotoSubfolderAni_Completed, MoveContent_AniDuration, 210))
            {
                // No slide was needed, so the bar shown above is hidden again here.
                ShowProgressBar(false);
            }
        }

        /// <summary>
        /// Shared by both lists: the sender is the list box that was held, and it is searched and
        /// passed on to the context-menu listeners.
        /// </summary>
        private void OnHoldGesture_LISTITEM(object sender, GestureEventArgs e)
        {
            ListBoxItem lbi = this.FindListBoxItemFromPosition(sender as ListBox, e.GetPosition(null));
            if (lbi != null)
            {
                if (OnItemContextMenu != null)
                {
                    OnItemContextMenu(sender, new ItemContextMenuEventArgs(lbi));
                }
            }
        }

        /////////////////////////////////
        // Xform Path-Caption Controls //
        /////////////////////////////////

        private bool AnimateMoveContent(double dPathCaptionPanel_ToValue, double dPathContentPanel_ToValue, EventHandler OnCompleted = null, double dDuration = MoveContent_AniDuration, double dBeginTime = 0)
        {
            // The field is set before the CreateAnimation calls below, because CreateAnimation
            // returns null while the field is null.
            m_STB_MoveContent = new Storyboard();

            if (dPathCaptionPanel_ToValue != (double)(PathCaptionPanel.RenderTransform.GetValue(TranslateTransform.XProperty)))
                m_STB_MoveContent.Children.Add(CreateAnimation(PathCaptionPanel.RenderTransform, TranslateTransform.XProperty, dPathCaptionPanel_ToValue, dDuration));
            if (dPathContentPanel_ToValue != (double)(PathContentPanel.RenderTransform.GetValue(TranslateTransform.XProperty)))
                m_STB_MoveContent.Children.Add(CreateAnimation(PathContentPanel.RenderTransform, TranslateTransform.XProperty, dPathContentPanel_ToValue, dDuration));

            if (m_STB_MoveContent.Children.Count > 0)
            {
                if (OnCompleted == null)
                {
                    m_STB_MoveContent.Completed += MoveContent_OnCompleted; // Default
                }
                else
                {
                    m_STB_MoveContent.Completed += OnCompleted;
                }
                m_STB_MoveContent.BeginTime = TimeSpan.FromMilliseconds(dBeginTime);
                m_STB_MoveContent.Begin();
                return true;
            }

            m_STB_MoveContent = null;
            return false;
        }

        /// <summary>
        /// Runs when the slide into a subfolder ends. The path was already changed by
        /// GotoSubfolder, so loading the new content is all that remains; the progress bar shown on
        /// tap stays up until that content arrives.
        /// </summary>
        private void GotoSubfolderAni_Completed(object sender, EventArgs e)
        {
            if (sender as Storyboard != null) (sender as Storyboard).Completed -= GotoSubfolderAni_Completed;

            if (m_STB_MoveContent != null)
            {
                m_STB_MoveContent = null;
            }
            m_BindedFolderData.Refresh();
        }

        ////////////////////////////
        // Path-Controls Events //
        ////////////////////////////

        private void OnTapGesture_PrevPath(object sender, GestureEventArgs e)
        {
            TextBlock ctrl = sender as TextBlock;
            if (m_BindedFolderData == null || ctrl == null) return;

            Point pos = e.GetPosition(ctrl);
            String StrSep = String.Format(" {0} ", DefaultValues.DisplayText_PathSeparatorChar);
            String StrALT = DefaultValues.DisplayText_RootPath + StrSep;

            String[] PathElements = m_BindedFolderData.GetPathElements();
            int iCount;
            if (PathElements == null || (iCount = PathElements.Count()) <= 0) return;
            int i;

            ctrl = new TextBlock
            {
                Text = StrALT,
                Style = (Style)this.Resources["PhoneTextLargeStyle"],
                Opacity = 0
            };

            // For elements [A, B, C]: a tap within "root s " gives i 0 and GotoPrevFolder(3),
            // which goes to the root; a tap within the next " A s " part gives i 1 and goes up 2
            // to A; the part after that goes up 1 to A/B. A tap past every prefix does nothing.
            for (i=0; i<iCount; i++)
            {
                // calc each portion's width for a match
                ctrl.UpdateLayout();
                if (ctrl.ActualWidth >= pos.X)
                {
                    GotoPrevFolder(iCount - i);
                    break;
                }
                StrALT += PathElements[i] + StrSep;
                ctrl.Text = StrALT;
            }
        }
        
        private void OnTapGesture_CurrentPath(object sender, GestureEventArgs e)
        {
            // At the root there are no siblings; calling the handler with null args shows the
            // not-found message.
            if (m_BindedFolderData.IsRoot())
            {
                OnSiblingFolderListReady(null, null);
            }
            else
            {
                ShowProgressBar(true);
                // The list comes back asynchronously, and OnSiblingFolderListReady unhooks itself
                // from the sender when it arrives.
                m_BindedFolderData.GetSiblingFolderList(new ZenteTroData_FolderBase.FolderContentReadyEventHandler(OnSiblingFolderListReady));
            }
        }

        private void OnSiblingFolderListReady(object sender, ZenteTroData_FolderBase.FolderContentReadyEventArgs e)
        {
            if (sender != null) (sender as ZenteTroData_FolderBase).OnFolderContentReady -= OnSiblingFolderListReady;
            // Shows a message and stops when there is no list, when the list is empty, or when its
            // only entry is the current folder (names compared with case ignored in the current
            // culture).
            if (e == null || e.SubfolderList == null || e.SubfolderList.Count == 0 || (e.SubfolderList.Count == 1 && 0 == String.Compare(e.SubfolderList[0].Name, PathInfoText_CURRENT.Text, StringComparison.CurrentCultureIgnoreCase)))
            {
                ShowProgressBar(false);
                MessageBox.Show("找不到同级文件夹。                ");
                return;
            }

            FolderListPopup Popup = new FolderListPopup();
            String[] FolderNames = new string[e.SubfolderList.Count];
            for (int i=0; i<e.SubfolderList.Count; i++)
            {
                FolderNames[i] = e.SubfolderList[i].Name;
            }

            // Hit testing stays off and the app bar stays disabled while the popup is open;
            // OnPopupDlgClosed turns them back on.
            ShowProgressBar(false, false); // leave app-bar untouched since soon a popup dlg will come into view
            // Only a popup that opened is wired up and kept in m_PopupDlg for back-key handling;
            // otherwise it is hidden and the page is restored.
            if (Popup.Show(FolderNames, PathInfoText_CURRENT.Text))
            {
                Popup.OnCommit += FolderSelectPopup_OnCommit;
                Popup.OnClosed += OnPopupDlgClosed;
                Popup.SetContentMargin(150, 36, 0, 50);
                m_PopupDlg = Popup;
                return;
            }

            Popup.Hide();
            ShowProgressBar(false);
        }

        /// <summary>
        /// Ignores an empty choice and the current folder's own name. After a successful
        /// GotoSiblingFolder, the refresh is sent through the dispatcher so that it runs after the
        /// commit handling returns.
        /// </summary>
        void FolderSelectPopup_OnCommit(object sender, PopupDialogBase.CommitEventArgs e)
        {
            (sender as FolderListPopup).OnCommit -= FolderSelectPopup_OnCommit;
            if (!String.IsNullOrEmpty(e.UserInput))
            {
                if (0 != String.Compare(e.UserInput, PathInfoText_CURRENT.Text, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (m_BindedFolderData.GotoSiblingFolder(e.UserInput))
                    {
                        ShowProgressBar(true);
                        base.Dispatcher.BeginInvoke(() => RefreshContent());
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the popup closes; clears the back-key target and hides the progress bar.
        /// </summary>
        private void OnPopupDlgClosed(object sender, EventArgs e)
        {
            m_PopupDlg = null;
            ShowProgressBar(false);
        }

        ///////////////
        // Operation //
        ///////////////

        private bool GotoPrevFolder(int iCount = 1)
        {
            if (m_BindedFolderData == null) return false;
            String[] PathElements = m_BindedFolderData.GetPathElements(); 
            if (PathElements == null || PathElements.Count() <= 0 || iCount <= 0) return false;

            ShowProgressBar(true);

            if (m_STB_MoveContent != null)
            {
                m_STB_MoveContent.SkipToFill();
                m_STB_MoveContent = null;
            }

            String StrNewPath = null; // default - share's root
            String StrText = DefaultValues.DisplayText_RootPath;
            if (PathElements != null)
            {
                // iCount becomes the number of elements to keep. For [A, B, C] with iCount 1, two
                // are kept: the new path is A and B joined by Path.Combine, and the display text
                // is the root text followed by " s A s B".
                if ((iCount = PathElements.Count() - iCount) > 0)
                {
                    String StrSep = String.Format(" {0} ", DefaultValues.DisplayText_PathSeparatorChar);
                    for (int i = 0; i < iCount; i++)
                    {
                        StrText = StrText + StrSep + PathElements[i];
                        // update next relative-path
                        StrNewPath = (StrNewPath == null) ?
                            PathElements[i] : Path.Combine(StrNewPath, PathElements[i]);
                    }
                }
            }

            // A hidden TextBlock in the same style measures the kept path text plus a space; the
            // caption target is the screen width minus that measured width.
            TextBlock ctrl = new TextBlock
            {
                Text = StrText + " ",
                Style = (Style)this.Resources["PhoneTextLargeStyle"],
                Opacity = 0
            };
            ctrl.UpdateLayout();

            m_BindedFolderData.SetPath(StrNewPath);
            m_bIsSubfolderView = false;
            m_bDelayRefreshContent = true;

            // If no slide was started, the delayed refresh would never fire, so it is run at once.
            if (!AnimateMoveContent(LayoutRoot.ActualWidth - ctrl.ActualWidth, LayoutRoot.ActualWidth))
            {
                RefreshContent();
            }
            return true;
        }

        /// <summary>
        /// Jumps straight to a path, the root when null, opening on the file pane and refreshing
        /// without a slide-out. Nothing happens before a folder is bound.
        /// </summary>
        public void SetPath(String StrNewPath = null)
        {
            if (m_BindedFolderData != null)
            {
                m_BindedFolderData.SetPath(StrNewPath);
                m_bIsSubfolderView = false;
                RefreshContent();
            }
        }

        /////////////////////////
        // Selection/Marking f //
        /////////////////////////

        public void UpdateSelectedItemVisual(ListBoxItem TargetItem, bool bIsSelected)
        {
            if (TargetItem == null) return;
            if (bIsSelected)
            {
                TargetItem.Padding = new Thickness(0, 0, 0, 18);
                TargetItem.Margin = new Thickness(0, 12, 0, 0);
                TargetItem.Background = (Brush)this.Resources["PhoneChromeBrush"];
            }
            else
            {
                TargetItem.Margin = new Thickness();
                TargetItem.Padding = new Thickness();
                TargetItem.Background = new SolidColorBrush();
            }
        }

        public void ToggleSelectAllFiles()
        {
            m_BindedFolderData.ToggleSelectAllFiles();
        }

        ///////////////////////
        // File-Tasks & Aux. //
        ///////////////////////

        public void OnCreateFolder(object sender, PopupDialogBase.CommitEventArgs e)
        {
            String StrFolder = e.UserInput.Trim();

            (sender as PopupDialogBase).OnCommit -= OnCreateFolder;

            // Move on to create folder
            if (ZenteTroData_FolderBase.CheckName(ref StrFolder, true))
            {
                m_BindedFolderData.CreateFolder(AppUtil.CombinePath(m_BindedFolderData.GetPath(), StrFolder),
                    new ZenteTroData_FolderBase.FileTaskCompletedEventHandler(OnCreateFolderCompleted));
            }
        }

        private void OnCreateFolderCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            (sender as ZenteTroData_FolderBase).OnFileTaskCompleted -= OnCreateFolderCompleted;
            CleanupAfterFileTask(e, false, true);
        }

        /// <summary>
        /// Shows a message and returns false when no file is selected.
        /// </summary>
        public bool CheckSelectedFileCount()
        {
            if (m_BindedFolderData.SelectedFileCount <= 0)
            {
                MessageBox.Show("未选取任何项目。          ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A given item is confirmed by name; null means the current selection, which must not be
        /// empty and is confirmed as a group. Only the small progress bar is shown, and
        /// OnDeleteFileCompleted removes the item or refreshes.
        /// </summary>
        public bool Delete(ZenteTroDataItem_FILE SelFileItem = null)
        {
            if (SelFileItem != null)
            {
                if (MessageBox.Show("删除选中项目?              ", SelFileItem.DisplayName, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return false;
                }
            }
            else if (!CheckSelectedFileCount() || MessageBox.Show("删除选中的项目(s)?             ", String.Empty, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return false;
            }
            ShowProgressBar(true);
            m_BindedFolderData.Delete(SelFileItem, new ZenteTroData_FolderBase.FileTaskCompletedEventHandler(OnDeleteFileCompleted));
            return true;
        }

        private void OnDeleteFileCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            (sender as ZenteTroData_FolderBase).OnFileTaskCompleted -= OnDeleteFileCompleted;
            CleanupAfterFileTask(e, true);
        }

        /// <summary>
        /// A null item means the selected files, which must not be empty. The full-screen task
        /// panel blocks input until OnCopyFileCompleted; the copied item stays in the list.
        /// </summary>
        public bool Copy(ZenteTroDataItem_FILE SelFileItem, String StrDestPath)
        {
            if (SelFileItem == null && !CheckSelectedFileCount())
            {
                return false;
            }
            ShowFileTaskProgressPanel(true);
            m_BindedFolderData.CopyFile(SelFileItem, StrDestPath, new ZenteTroData_FolderBase.FileTaskCompletedEventHandler(OnCopyFileCompleted));
            return true;
        }

        private void OnCopyFileCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            (sender as ZenteTroData_FolderBase).OnFileTaskCompleted -= OnCopyFileCompleted;
            CleanupAfterFileTask(e, false);
            ShowFileTaskSuccessMsg("复制  ", e);
        }

        /// <summary>
        /// Same flow as Copy, but completion removes the moved item from this folder's lists.
        /// </summary>
        public bool Move(ZenteTroDataItem_FILE SelFileItem, String StrDestPath)
        {
            if (SelFileItem == null && !CheckSelectedFileCount())
            {
                return false;
            }
            ShowFileTaskProgressPanel(true);
            m_BindedFolderData.MoveFile(SelFileItem, StrDestPath, new ZenteTroData_FolderBase.FileTaskCompletedEventHandler(OnMoveFileCompleted));
            return true;
        }

        private void OnMoveFileCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            (sender as ZenteTroData_FolderBase).OnFileTaskCompleted -= OnMoveFileCompleted;
            CleanupAfterFileTask(e, true);
            ShowFileTaskSuccessMsg("移动  ", e);
        }

        /// <summary>
        /// Shows the done message only on success with no message of its own, since
        /// CleanupAfterFileTask has already shown any message. It is queued on the dispatcher, so
        /// it comes after the cleanup's work.
        /// </summary>
        private void ShowFileTaskSuccessMsg(String StrCaption, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            if (e.Success && String.IsNullOrEmpty(e.Message))
            {
                base.Dispatcher.BeginInvoke(() => MessageBox.Show("完成。                              ", StrCaption, MessageBoxButton.OK));
            }
        }

        /// <summary>
        /// The name is trimmed first, so a name of only spaces is rejected as empty.
        /// </summary>
        public bool Rename(ZenteTroDataItem_FILE SelFileItem, String StrNewName)
        {
            if (SelFileItem == null) return false;
            StrNewName = StrNewName.Trim();
            if (String.IsNullOrEmpty(StrNewName))
            {
                MessageBox.Show("无效的文件名称。          ", "错误   ", MessageBoxButton.OK);
                return false;
            }
            ShowFileTaskProgressPanel(true);
            m_BindedFolderData.RenameFile(SelFileItem, StrNewName, new ZenteTroData_FolderBase.FileTaskCompletedEventHandler(OnRenameFileCompleted));
            return true;
        }

        private void OnRenameFileCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            (sender as ZenteTroData_FolderBase).OnFileTaskCompleted -= OnRenameFileCompleted;
            CleanupAfterFileTask(e, false, true);
        }

        /// <summary>
        /// Common ending for file tasks. It hides the task panel and shows any message, then either
        /// removes the source item in place or refreshes. For a removal, a refresh is still done
        /// when the task failed, when there was no single source item (a multi-file task) or when
        /// the item was not in its list. A file is dropped from the selection before it is removed
        /// from Files.
        /// </summary>
        private void CleanupAfterFileTask(ZenteTroData_FolderBase.FileTaskCompletedEventArgs e, bool bRemoveItem, bool bRefresh = false)
        {
            ShowFileTaskProgressPanel(false);
            if (!String.IsNullOrEmpty(e.Message))
            {
                // The progress bar is hidden before the modal message, so the page is not left
                // blocked behind it.
                ShowProgressBar(false);
                MessageBox.Show(e.Message, (e.Success ? "" : "错误   "), MessageBoxButton.OK);
            }

            if (bRemoveItem)
            {
                bRefresh = true;
                if (e.Success && e.SourceFileItem != null)
                {
                    if (e.SourceFileItem.IsFolder)
                    {
                        if (m_BindedFolderData.Subfolders.Remove(e.SourceFileItem))
                        {
                            bRefresh = false;
                        }
                    }
                    else
                    {
                        m_BindedFolderData.TrackSelectedFiles(e.SourceFileItem, false);
                        if (m_BindedFolderData.Files.Remove(e.SourceFileItem))
                        {
                            bRefresh = false;
                        }
                    }
                }
            }
            else if (e.SourceFileItem != null)
            {
                // For tasks that keep the item, its highlight in the file list is cleared, as long
                // as the list has a container for it.
                this.UpdateSelectedItemVisual(FileListBox.ItemContainerGenerator.ContainerFromItem(e.SourceFileItem) as ListBoxItem, false);
            }

            if (bRefresh)
            {
                // The refresh is queued through the dispatcher. RefreshContent shows the bar
                // again, and OnContentLoaded hides it.
                base.Dispatcher.BeginInvoke(() => RefreshContent());
                return;
            }
            ShowProgressBar(false);
        }
        
        /// <summary>
        /// Runs each time the folder starts a task, to fill in every field of the panel, captions
        /// included. If the panel is already gone, the handler unhooks itself.
        /// </summary>
        private void OnFileTaskStarted(object sender, EventArgs e)
        {
            if (m_FileTaskProgressPanel == null)
            {
                m_BindedFolderData.OnFileTaskStarted -= OnFileTaskStarted;
                return;
            }
            RefreshFileTaskProgress();
        }
        
        /// <summary>
        /// Full-screen overlay built on demand, with three named TextBlocks that
        /// RefreshFileTaskProgress finds by name; it is removed and dropped when hidden.
        /// </summary>
        private Grid m_FileTaskProgressPanel = null;
        private DispatcherTimer m_TIMER_UpdateFileTaskProgress = null;

        /// <summary>
        /// Showing blocks input and the app bar, builds or reveals the overlay, fills it in, hooks
        /// task-start events and starts polling. Hiding reverses this, and turns input back on
        /// after OnUpdateAppBar runs when there is a listener.
        /// </summary>
        private void ShowFileTaskProgressPanel(bool bShow)
        {
            if (bShow)
            {
                LayoutRoot.IsHitTestVisible = false;
                AppUtil.EnableCurrentAppBar(false);

                if (m_FileTaskProgressPanel != null)
                {
                    m_FileTaskProgressPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    m_FileTaskProgressPanel = new Grid() { Background = (Brush)this.Resources["PhoneSemitransparentBrush"] };
                    if (m_FileTaskProgressPanel != null)
                    {
                        m_FileTaskProgressPanel.Children.Add(new TextBlock { Name = "ProgressTypeTextBlock", Style = (Style)this.Resources["PhoneTextTitle1Style"], TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)this.Resources["PhoneSubtleBrush"], Opacity = 0.5 });
                        m_FileTaskProgressPanel.Children.Add(new TextBlock { Name = "ProgressTextBlock", Style = (Style)this.Resources["PhoneTextHugeStyle"], TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                        m_FileTaskProgressPanel.Children.Add(new TextBlock { Name = "ProgressCaptionTextBlock", Style = (Style)this.Resources["PhoneTextTitle2Style"], TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 246, 0, 0) });
                        // Int32.MaxValue spans let the overlay cover every row and column of
                        // LayoutRoot.
                        Grid.SetRowSpan(m_FileTaskProgressPanel, Int32.MaxValue);
                        Grid.SetColumnSpan(m_FileTaskProgressPanel, Int32.MaxValue);
                        LayoutRoot.Children.Add(m_FileTaskProgressPanel);
                    }
                }
                this.RefreshFileTaskProgress();
                m_BindedFolderData.OnFileTaskStarted += OnFileTaskStarted;
                StartUpdateStatusTimer();
            }
            else
            {
                m_BindedFolderData.OnFileTaskStarted -= OnFileTaskStarted;

                StartUpdateStatusTimer(false);
                if (m_FileTaskProgressPanel != null)
                {
                    m_FileTaskProgressPanel.Visibility = Visibility.Collapsed;
                    LayoutRoot.Children.Remove(m_FileTaskProgressPanel);
                    m_FileTaskProgressPanel = null;
                }
                if (OnUpdateAppBar != null)
                {
                    LayoutRoot.Dispatcher.BeginInvoke(() =>
                        {
                            OnUpdateAppBar(this, null);
                            LayoutRoot.IsHitTestVisible = true;
                        });
                    return;
                }
                LayoutRoot.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// The timer ticks every 900 ms. Starting creates it if needed and reuses it; stopping also
        /// drops it, so the next start builds a new one.
        /// </summary>
        private void StartUpdateStatusTimer(bool bStart = true)
        {
            if (bStart)
            {
                if (m_TIMER_UpdateFileTaskProgress == null)
                {
                    m_TIMER_UpdateFileTaskProgress = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450 * 2) };
                    m_TIMER_UpdateFileTaskProgress.Tick += OnUpdateFileTaskProgressTimer_Tick;
                }
                m_TIMER_UpdateFileTaskProgress.Start();
            }
            else
            {
                if (m_TIMER_UpdateFileTaskProgress != null)
                {
                    m_TIMER_UpdateFileTaskProgress.Stop();
                    m_TIMER_UpdateFileTaskProgress = null;
                }
            }
        }

        private void OnUpdateFileTaskProgressTimer_Tick(object sender, EventArgs e)
        {
            this.RefreshFileTaskProgress(false);
        }

        /// <summary>
        /// With bUpdateAll false (timer ticks), only the percentage is updated. When there is no
        /// panel or the folder reports no status, polling stops. For example, a progress of 42
        /// shows as "42%".
        /// </summary>
        private void RefreshFileTaskProgress(bool bUpdateAll = true)
        {
            TextBlock ctrl;
            Int32 iProgressAmt;
            String StrCaption, StrDetail;

            if (m_FileTaskProgressPanel != null && m_BindedFolderData.FileTaskHandler_GetStatus(out iProgressAmt, out StrCaption, out StrDetail))
            {
                if (bUpdateAll)
                {
                    if (!String.IsNullOrEmpty(StrDetail) && (ctrl = m_FileTaskProgressPanel.FindName("ProgressTypeTextBlock") as TextBlock) != null)
                    {
                        ctrl.Text = StrDetail.ToUpper();
                    }

                    if (!String.IsNullOrEmpty(StrCaption) && (ctrl = m_FileTaskProgressPanel.FindName("ProgressCaptionTextBlock") as TextBlock) != null)
                    {
                        ctrl.Text = StrCaption;
                    }
                }
                if ((ctrl = m_FileTaskProgressPanel.FindName("ProgressTextBlock") as TextBlock) != null)
                {
                    ctrl.Text = String.Format("{0}%", iProgressAmt);
                }
                return;
            }
            this.StartUpdateStatusTimer(false);
        }

        private Storyboard m_STB_HighlightListItem = null;

        /// <summary>
        /// Takes the index the folder marked, for example a newly created or renamed item, and
        /// flashes that row. The index must be within Files, or nothing happens. Scrolling and the
        /// layout passes let the list produce a container for the index; if it still has none, the
        /// flash is skipped.
        /// </summary>
        public void HighlightMarkedFileItem()
        {
            int iIndex = m_BindedFolderData.PopMarkedFileIndex();
            if (iIndex < 0 || iIndex >= m_BindedFolderData.Files.Count) return;
            FileListBox.UpdateLayout();
            FileListBox.ScrollIntoView(m_BindedFolderData.Files[iIndex]);
            FileListBox.UpdateLayout();

            ListBoxItem lbi = FileListBox.ItemContainerGenerator.ContainerFromIndex(iIndex) as ListBoxItem;
            if (lbi == null) return;

            DoubleAnimation ANI;
            // The storyboard is built once and reused. A later call stops the running flash and
            // points the same animation at the new row. Opacity goes from 1 to 0.1 and back, and
            // FillBehavior.Stop restores the row's opacity afterwards.
            if (m_STB_HighlightListItem == null)
            {
                ANI = new DoubleAnimation
                {
                    From = 1.00,
                    To = 0.1,
                    AutoReverse = true,
                    EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn }
                };
                Storyboard.SetTargetProperty(ANI, new PropertyPath("Opacity"));
                m_STB_HighlightListItem = new Storyboard
                {
                    Duration = new Duration(TimeSpan.FromMilliseconds(600 * 2)),
                    FillBehavior = FillBehavior.Stop,
                };
                m_STB_HighlightListItem.Children.Add(ANI);
                m_STB_HighlightListItem.Completed += HighlightListItem_OnCompleted;
            }
            else
            {
                m_STB_HighlightListItem.Stop();
                ANI = m_STB_HighlightListItem.Children[0] as DoubleAnimation;
            }
            Storyboard.SetTarget(ANI, lbi);
            m_STB_HighlightListItem.Begin();
        }

        /// <summary>
        /// Stops the highlight storyboard at its end, so the row's opacity goes back to its own
        /// value.
        /// </summary>
        private void HighlightListItem_OnCompleted(object sender, EventArgs e)
        {
            Storyboard STB = sender as Storyboard;
            if (STB != null)
            {
                STB.Stop();
            }
        }
        
        // external events

        public void SetScreenLocked(bool bLocked)
        {
            if (bLocked)
            {
                ShowFileTaskProgressPanel(false);
                return;
            }
            if (m_BindedFolderData.IsFileTaskInProgress())
            {
                ShowFileTaskProgressPanel(true);
            }
        }

        /// <summary>
        /// Carries the list item that was tapped or held to OnItemContextMenu listeners; the sender
        /// is the list box it belongs to.
        /// </summary>
        public class ItemContextMenuEventArgs : EventArgs
        {
            private ListBoxItem m_SelectedItem;

            public ItemContextMenuEventArgs(ListBoxItem SelectedItem)
            {
                m_SelectedItem = SelectedItem;
            }

            public ListBoxItem SelectedItem
            {
                get { return m_SelectedItem; }
            }
        }

        public delegate void ItemContextMenuEventHandler(object sender, ItemContextMenuEventArgs e);
    }
}
