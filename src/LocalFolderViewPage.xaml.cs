/*
 * Shows the phone's local folder through the FolderView control and supplies the page around it:
 * the app bar, the item context menu, and the popup dialogs for copy/move target, rename, new
 * folder and remote host. FolderView raises events that make the page rebuild the app bar or open
 * a context menu, and the chosen action either runs at once or opens a follow-up popup whose
 * commit handler calls back into FolderView. All popups go through DoPopupDlg, so the page tracks
 * one open popup at a time. That popup, the context-menu target item and a retain flag decide
 * whether the item's highlight survives the popup closing. Upload and remote actions first ask for
 * a remote host when none is set. In trial mode the page also adds a banner or a blocking overlay
 * and a buy button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;      // NavigationEventArgs
using System.ComponentModel;          // CancelEventArgs
using System.Windows.Threading;       // Dispatcher
using System.Windows.Resources;       // StreamResourceInfo
using System.Windows.Media.Imaging;   // WriteableBitmap
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;


namespace VelroZa
{
    public partial class LocalFolderViewPage : PhoneApplicationPage
    {
        //#############################################################################################
        #region - Member Variables

        private string m_StrUploadPageParam = null;
        /// <summary>
        /// The popup currently open, or null. While it is set, the back key goes to it first and
        /// LoadAppBar disables the app bar. DoPopupDlg sets it, and OnPopupDlgClosed or the
        /// back-key handler clears it.
        /// </summary>
        private PopupDialogBase m_PopupDlg = null;
        /// <summary>
        /// The list item that the context menu and its follow-up action work on. Null means copy
        /// and move act on FolderView's own selection instead of a single item.
        /// </summary>
        private ListBoxItem m_ContextMenuTargetItem = null;
        /// <summary>
        /// When true, closing the popup leaves the target item highlighted. DoPopupDlg resets it to
        /// false for each new popup; it is set true when a menu entry is chosen or a copy, move or
        /// rename succeeds.
        /// </summary>
        private bool m_bRetainContextMenuTargetItem;

        /// <summary>
        /// Which button set the app bar currently holds. `none` is never built as a set of its own;
        /// it marks the bar as stale so the next LoadAppBar call must rebuild it.
        /// </summary>
        private enum EnumAppBarMode
        {
            none = 0,
            files,
            subfolders,
        }

        /// <summary>
        /// LoadAppBar rebuilds only when the mode changes. Starting at `files` means a first
        /// request for the file view keeps the buttons already on the bar.
        /// </summary>
        private EnumAppBarMode m_enAppBarMode = EnumAppBarMode.files;

        #endregion

        //#############################################################################################
        #region - Event Handlers

        public LocalFolderViewPage()
        {
            InitializeComponent();
            FolderView.SetFolderAccentLabel("电话   ");  // NOTE. Should be called before FolderView.BindFolderData() call.

            // FolderView asks the page to rebuild the app bar whenever the view switches between
            // files and subfolders, and hands over long-pressed items for the context menu.
            FolderView.OnUpdateAppBar += this.OnUpdateAppBar;
            FolderView.OnItemContextMenu += this.OnItemContextMenu;

            this.OrientationChanged += LocalFolderViewPage_OrientationChanged;
        }

        /// <summary>
        /// Only a context-menu popup is hidden on rotation; rename, copy/move and host dialogs stay
        /// open.
        /// </summary>
        void LocalFolderViewPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            if (m_PopupDlg != null && m_PopupDlg is ContextMenuPopup)
            {
                m_PopupDlg.Hide();
            }
        }

        /// <summary>
        /// Refreshes the trial state before InitTrialMode reads it, then shows the progress bar and
        /// binds the shared local folder. The folder is reloaded when it was never loaded or is
        /// flagged for refresh. Otherwise the cached content is rebound, the progress bar hidden
        /// and the marked file highlighted. Binding is queued with Dispatcher.BeginInvoke, so it
        /// runs on the UI thread after this method returns.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            App.StateFlags.UpdateTrialState();
            InitTrialMode();

            FolderView.ShowProgressBar(true, true);

            if (!App.LocalFolder.IsLoaded() || App.LocalFolder.IsFlagSet_RefreshContent())
            {
                // File system info is updated before the deferred bind. In this branch the
                // progress bar is not hidden here but left to the refresh.
                App.LocalFolder.UpdateFileSysInfo();
                Dispatcher.BeginInvoke(() =>
                {
                    FolderView.BindFolderData(App.LocalFolder);
                    FolderView.RefreshContent();
                });
            }
            else
            {
                Dispatcher.BeginInvoke(() =>
                {
                    FolderView.BindFolderData(App.LocalFolder);
                    FolderView.ShowProgressBar(false, true);
                    FolderView.HighlightMarkedFileItem();
                });
            }
        }

        /// <summary>
        /// Detaches the view's handler from the shared folder's OnContentLoaded event and stores
        /// whether the subfolder list was showing, so the folder object carries that choice to the
        /// next visit.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            App.LocalFolder.OnContentLoaded -= FolderView.OnContentLoaded;
            App.LocalFolder.SetFlag_StartWithSubfolderList(FolderView.IsSubfolderView);
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Back key priority: an open popup first, then FolderView, then normal back navigation. A
        /// popup that returns true from HandleBackButtonPress has dealt with the key itself and
        /// stays open; otherwise it is hidden and forgotten.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            if (m_PopupDlg != null)
            {
                e.Cancel = true;
                if (!m_PopupDlg.HandleBackButtonPress())
                {
                    m_PopupDlg.Hide();
                    m_PopupDlg = null;
                }
            }
            else if (FolderView.HandleBackButtonPress())
                e.Cancel = true;
            else
                base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Registers a popup that the caller has already shown successfully; every caller calls
        /// Show first and registers only on true. Input to the list is blocked until the popup
        /// reports closing.
        /// </summary>
        private void DoPopupDlg(PopupDialogBase NewPopupDlg)
        {
            FolderView.IsHitTestVisible = false;
            m_bRetainContextMenuTargetItem = false;
            m_PopupDlg = NewPopupDlg;
            m_PopupDlg.OnClosed += this.OnPopupDlgClosed;
        }

        #endregion //Event Handlers


        //#############################################################################################
        #region - Other Event Handlers

        private void OnPopupDlgClosed(object sender, EventArgs e)
        {
            // Unless an action asked to keep it, the target item's highlight is cleared. The list
            // then accepts input again.
            m_PopupDlg = null;
            if (!m_bRetainContextMenuTargetItem)
                FolderView.UpdateSelectedItemVisual(m_ContextMenuTargetItem, false);
            FolderView.IsHitTestVisible = true;
        }

        private void OnUpdateAppBar(object sender, EventArgs e)
        {
            if (FolderView.IsSubfolderView)
                LoadAppBar(EnumAppBarMode.subfolders);
            else
                LoadAppBar(EnumAppBarMode.files);
        }

        /// <summary>
        /// Rebuilds the buttons only when the mode differs from the stored one. Subfolder view gets
        /// refresh, new folder and remote buttons with the menu off. File view, and `none`, get
        /// refresh, upload and remote buttons with the menu on. A trial adds a buy button as the
        /// fourth button. The enabled state below is recomputed on every call, even when the
        /// buttons are not rebuilt.
        /// </summary>
        private void LoadAppBar(EnumAppBarMode enNewMode)
        {
            if (m_enAppBarMode != enNewMode)
            {
                m_enAppBarMode = enNewMode;
                ApplicationBarIconButton appBarButton;
                switch (m_enAppBarMode)
                {
                    case EnumAppBarMode.subfolders:
                        ApplicationBar.Buttons.Clear();
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.refresh.png", UriKind.Relative));
                        appBarButton.Text = "刷新     ";
                        appBarButton.Click += this.AppBar_OnRefresh;
                        ApplicationBar.Buttons.Add(appBarButton);
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.create.folder.png", UriKind.Relative));
                        appBarButton.Text = "新文件夹      ";
                        appBarButton.Click += this.AppBar_OnCreateSubfolder;
                        ApplicationBar.Buttons.Add(appBarButton);
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.remote.png", UriKind.Relative));
                        appBarButton.Text = "远程    ";
                        appBarButton.Click += this.AppBar_OnRemote;
                        ApplicationBar.Buttons.Add(appBarButton);
                        ApplicationBar.IsMenuEnabled = false;
                        break;
                    // `none` builds the file-view set, so a trial-expired page still gets a full
                    // bar, including the buy button.
                    case EnumAppBarMode.none:    // for trial-expired mode
                    case EnumAppBarMode.files:
                        ApplicationBar.Buttons.Clear();
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.refresh.png", UriKind.Relative));
                        appBarButton.Text = "刷新     ";
                        appBarButton.Click += this.AppBar_OnRefresh;
                        ApplicationBar.Buttons.Add(appBarButton);
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.upload.png", UriKind.Relative));
                        appBarButton.Text = "上传    ";
                        appBarButton.Click += this.AppBar_OnUpload;
                        ApplicationBar.Buttons.Add(appBarButton);
                        appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.remote.png", UriKind.Relative));
                        appBarButton.Text = "远程    ";
                        appBarButton.Click += this.AppBar_OnRemote;
                        ApplicationBar.Buttons.Add(appBarButton);
                        ApplicationBar.IsMenuEnabled = true;
                        break;
                }

                if (App.StateFlags.IsTrial())
                {
                    appBarButton = new ApplicationBarIconButton(new Uri("Images/appbar.buy.png", UriKind.Relative));
                    appBarButton.Text = "购买 ";
                    appBarButton.Click += this.AppBar_OnBuy;
                    ApplicationBar.Buttons.Add(appBarButton);
                }
            }

            // The bar is disabled while a popup is open, or when the list is blocked in a trial.
            // Example: after InitTrialMode_EXPIRED the list's hit testing is off and IsTrial is
            // true, so the bar stays disabled and the overlay's own buy button is the way to buy.
            if (m_PopupDlg != null || (!FolderView.IsHitTestVisible && App.StateFlags.IsTrial()))           // trial-expired mode
                AppUtil.EnableCurrentAppBar(false);
            else
            {
                AppUtil.EnableCurrentAppBar(true);
                // The menu is usable only in the file view, matching the IsMenuEnabled choice made
                // in the switch.
                ApplicationBar.IsMenuEnabled = !FolderView.IsSubfolderView;
            }
        }

        private void OnItemContextMenu(object sender, FolderViewCtrl.ItemContextMenuEventArgs e)
        {
            // The target is cleared first, so a rejected item leaves no stale target behind. Only
            // file data items get a menu.
            m_ContextMenuTargetItem = null;
            if (e.SelectedItem == null || e.SelectedItem.Content == null || !(e.SelectedItem.Content is ZenteTroDataItem_FILE))
                return;
            ShowItemContextMenu(e.SelectedItem);
        }

        /// <summary>
        /// Folders get two entries and files get four, plus a second array of two.
        /// ItemContextMenu_COMMIT treats the indices as running on from the first array into the
        /// second: for a file, 4 is upload and 5 is open.
        /// </summary>
        private void ShowItemContextMenu(ListBoxItem SelectedItem)
        {
            ZenteTroDataItem_FILE ItemData;
            if (SelectedItem == null || (ItemData = SelectedItem.Content as ZenteTroDataItem_FILE) == null)
                return;

            bool bOK = false;
            ContextMenuPopup ContextPopup = new ContextMenuPopup();

            if (ItemData.IsFolder)
                bOK = ContextPopup.Init(
                        new string[] { "上传    ", "删除    " }, null);
            else
                bOK = ContextPopup.Init(
                        new string[] { "复制  ", "移动  ", "重命名   ", "删除    " },
                        new string[] { "上传    ", "打开  " });
            // On success the item becomes the target and is highlighted before the menu is shown
            // and registered, so OnPopupDlgClosed knows which item to unhighlight.
            if (bOK)
            {
                m_ContextMenuTargetItem = SelectedItem;
                FolderView.UpdateSelectedItemVisual(m_ContextMenuTargetItem, true);
                ContextPopup.OnSelected += this.OnItemContextMenu_Selected;
                ContextPopup.Show(m_ContextMenuTargetItem);
                DoPopupDlg(ContextPopup);
            }
            else
            {
                ContextPopup.Hide();
                FolderView.UpdateSelectedItemVisual(m_ContextMenuTargetItem, false);
                m_ContextMenuTargetItem = null;
            }
        }

        /// <summary>
        /// Unsubscribes so one menu can fire only once. Setting the retain flag keeps the highlight
        /// while the chosen action is queued with BeginInvoke; the queued action runs after this
        /// handler returns and then decides about the highlight itself.
        /// </summary>
        private void OnItemContextMenu_Selected(object sender, ContextMenuPopup.SelectedEventArgs e)
        {
            (sender as ContextMenuPopup).OnSelected -= this.OnItemContextMenu_Selected;
            if (m_ContextMenuTargetItem != null)
            {
                m_bRetainContextMenuTargetItem = true;
                Dispatcher.BeginInvoke(() =>
                {
                    ItemContextMenu_COMMIT(e.SelectedMenuIndex);
                });
            }
        }

        /// <summary>
        /// Returns early whenever a follow-up popup took over or a delete reported true; in those
        /// cases the highlight is left for later. Every other path clears the highlight at the end.
        /// Example: for a file, index 2 opens the rename popup, and DoPopupDlg resets retain to
        /// false. The highlight then stays only if the rename succeeds in OnContextMenu_FileRename.
        /// </summary>
        private void ItemContextMenu_COMMIT(int iMenuIndex)
        {
            ZenteTroDataItem_FILE ItemData;
            if (m_ContextMenuTargetItem == null || (ItemData = m_ContextMenuTargetItem.Content as ZenteTroDataItem_FILE) == null)
                return;

            RenameItemPopup dlgRename;

            if (ItemData.IsFolder)
            {
                switch (iMenuIndex)
                {
                    case 0: DoUpload(ItemData); break;         // [Upload]
                    case 1: if (DoDelete(ItemData)) return;    // [Delete]
                        break;
                }
            }
            else
            {
                switch (iMenuIndex)
                {
                    case 0: // [Copy]
                    case 1: // [Move]
                        // Index 0 gives bMove false (copy) and index 1 gives bMove true (move).
                        if (DoCopyOrMove(iMenuIndex != 0, ItemData))
                            return;
                        break;
                    case 2: // [Rename]
                        dlgRename = new RenameItemPopup();
                        // The handler is attached and the popup registered only after Show
                        // succeeds; a failed Show is hidden and ends in the unhighlight below.
                        if (dlgRename.Show(ItemData.Name))
                        {
                            dlgRename.OnCommit += OnContextMenu_FileRename;
                            DoPopupDlg(dlgRename);
                            return;
                        }
                        else
                            dlgRename.Hide();
                        break;
                    case 3: if (DoDelete(ItemData)) return;    // [Delete]
                        break;
                    case 4: DoUpload(ItemData); break;         // [Upload]
                    case 5: OpenFile(ItemData); break;         // [Open ...]
                }
            }
            FolderView.UpdateSelectedItemVisual(m_ContextMenuTargetItem, false);
        }

        /// <summary>
        /// Opens a file by passing its index in App.LocalFolder.Files together with remote=0.
        /// Example: an image at index 2 leads to
        /// "/FileViewer/ImageViewerPage.xaml?open=2&amp;remote=0". Unknown types fall back to the
        /// web viewer, app documents only show a message, and an item not found in Files does
        /// nothing.
        /// </summary>
        private void OpenFile(ZenteTroDataItem_FILE SelFileItem)
        {
            if (SelFileItem.IsFolder)
                return;

            int iFile = App.LocalFolder.Files.IndexOf(SelFileItem);
            if (iFile < 0)
                return;

            string StrPageUriName = "/FileViewer/WebViewerPage.xaml";
            switch (FileViewer.SelectViewerType(SelFileItem.Name))
            {
                case FileViewer.ViewerType.image: StrPageUriName = "/FileViewer/ImageViewerPage.xaml"; break;
                case FileViewer.ViewerType.media: StrPageUriName = "/FileViewer/MediaPlayerPage.xaml"; break;
                case FileViewer.ViewerType.appdoc:
                    MessageBox.Show(" 手机不支持存储本地文件与其他程序（如微软的 Word文档）。                                                                ");
                    return;
            }
            NavigationService.Navigate(new Uri(StrPageUriName + "?open=" + iFile.ToString() + "&remote=0", UriKind.Relative));
        }

        /// <summary>
        /// With no item, which is the app-bar path, at least one selected file must pass
        /// FolderView's check. The target is cleared so the commit handler takes its selection
        /// branch. Returns true only when the target-folder dialog is open and registered.
        /// </summary>
        private bool DoCopyOrMove(bool bMove, ZenteTroDataItem_FILE SelFileItem = null)
        {
            if (SelFileItem == null)
            {
                if (!FolderView.CheckSelectedFileCount())
                    return false;
                m_ContextMenuTargetItem = null;
            }
            SelectFolderPopup dlgCopyOrMove = new SelectFolderPopup();
            if (dlgCopyOrMove.Show(App.LocalFolder, bMove ? "移动  " : "复制  "))
            {
                if (bMove)
                    dlgCopyOrMove.OnCommit += OnContextMenu_FileMove;
                else
                    dlgCopyOrMove.OnCommit += OnContextMenu_FileCopy;
                DoPopupDlg(dlgCopyOrMove);
                return true;
            }
            else
                dlgCopyOrMove.Hide();

            return false;
        }

        /// <summary>
        /// A null item means FolderView deletes its current selection.
        /// </summary>
        private bool DoDelete(ZenteTroDataItem_FILE SelFileItem=null)
        {
            return FolderView.Delete(SelFileItem);
        }

        #endregion //Other Event Handlers


        //#############################################################################################
        #region - Exported Functions

        public void SetScreenLocked(bool bLocked)
        {
            FolderView.SetScreenLocked(bLocked);
        }

        #endregion Exported Functions


        //#############################################################################################
        #region - Trial Mode

        private void InitTrialMode()
        {
            // Does nothing for the full version. In a trial it resets the app bar mode and sets up
            // either the expired overlay or the days-left banner.
            if (!App.StateFlags.IsTrial())    // full version
                return;

            double dblRemainingDays = App.StateFlags.GetTrialDayCount();

            m_enAppBarMode = EnumAppBarMode.none;    // --> Always call LoadAppBar. So buy-button will be added to Appbar.
            // Zero or a negative day count counts as expired.
            if (dblRemainingDays <= 0)    // expired
            {
                InitTrialMode_EXPIRED();
                return;
            }

            // trial mode
            string strDaysRemaining = "TRIAL MODE • ";
            // The named banner survives navigation, so a second visit adds no second banner and
            // leaves its text as first written.
            if (LayoutRoot.FindName("TrialInfoBase") != null)   // Already initialized
                return;
            // Example: 2.3 days left shows "3 days left". Any count of 1 or less, but above 0,
            // shows "ends today".
            if (dblRemainingDays > 1)
                strDaysRemaining += String.Format("{0} days left", Math.Ceiling(dblRemainingDays));
            else
                strDaysRemaining += "ends today";

            TextBlock txbTrialInfo = new TextBlock()
            {
                Text = strDaysRemaining,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(6,3, 6,3),
                Style = (Style)Resources["PhoneTextNormalStyle"],
                FontSize = (double)Resources["PhoneFontSizeSmall"],
                Foreground = (Brush)Resources["PhoneTextBoxSelectionForegroundBrush"],
            };
            Border borBase = new Border()
            {
                Name = "TrialInfoBase",
                Background = (Brush)Resources["PhoneAccentBrush"],
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = txbTrialInfo,
            };
            LayoutRoot.Children.Add(borBase);
            // Forces layout so ActualHeight is known now. The list's bottom margin is set to the
            // banner's height (text plus its margins, the border has no padding) so the banner
            // does not cover the list.
            txbTrialInfo.UpdateLayout();

            FolderView.Margin = new Thickness(0, 0, 0, txbTrialInfo.ActualHeight + txbTrialInfo.Margin.Top + txbTrialInfo.Margin.Bottom);
        }

        /// <summary>
        /// Adds a semi-transparent grid over the page with the expiry message and a buy button,
        /// then blocks the list. The name check prevents stacking the overlay on later visits.
        /// </summary>
        private void InitTrialMode_EXPIRED()
        {
            if (LayoutRoot.FindName("TrialTimeExpiredMsgGrid") != null)   // Already initialized
                return;

            StackPanel spnBase = new StackPanel();
            spnBase.Children.Add(new TextBlock()
                {
                    Text = "Trial period for Obtatro File Transporter has expired.",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(12,0,12,0),
                    Style = (Style)Resources["PhoneTextNormalStyle"],
                });
            spnBase.Children.Add(new TextBlock()
                {
                    Text = "If you wish to continue using Obtatro File Transporter, please buy its license from Marketplace.",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(12,12,12,18),
                    Style = (Style)Resources["PhoneTextNormalStyle"],
                });
            Button btnBuy = new Button() { Content = "购买 " };
            btnBuy.Click += new RoutedEventHandler(AppBar_OnBuy);
            spnBase.Children.Add(btnBuy);

            Border borTrialMessage = new Border()
            {
                Background = (Brush)Resources["PhoneAccentBrush"],
                Margin = new Thickness(50,50, 50,100),
                Padding = new Thickness(20,30, 20,10),
                VerticalAlignment = VerticalAlignment.Center,
                Child = spnBase,
            };
            Grid grdScreenLock = new Grid()
            {
                Name = "TrialTimeExpiredMsgGrid",
                Background = (Brush)Resources["PhoneSemitransparentBrush"],
                Children = {
                    borTrialMessage,
                },
            };
            LayoutRoot.Children.Add(grdScreenLock);
            // With the list blocked in a trial, LoadAppBar keeps the app bar disabled.
            FolderView.IsHitTestVisible = false;    // Disable view
        }

        private void AppBar_OnBuy(object sender, EventArgs e)
        {
            // Without a content identifier, MarketplaceDetailTask shows the store page of the
            // running app.
            MarketplaceDetailTask mktTask = new MarketplaceDetailTask();
            mktTask.Show();
        }

        #endregion //Trial Mode


        //#############################################################################################
        #region - AppBar Button Handlers

        private void AppBar_OnUpload(object sender, EventArgs e)
        {
            DoUpload();
        }

        private void AppBar_OnRemote(object sender, EventArgs e)
        {
            // Navigates straight to the remote page when a host is known. Otherwise it first asks
            // for one and navigates only if SetRemoteHost accepts the input.
            if (App.RemoteFolder.IsRemoteHostSet())
                ShowRemoteFolderPage();
            else
                ShowRemoteHostPopup(OnRemoteHostInfoReady_ShowRemoteFolderPage);
        }

        private void OnRemoteHostInfoReady_ShowRemoteFolderPage(object sender, PopupDialogBase.CommitEventArgs e)
        {
            if (App.RemoteFolder.SetRemoteHost(e.UserInput))
                ShowRemoteFolderPage();
        }

        private void ShowRemoteFolderPage()
        {
            NavigationService.Navigate(new Uri("/RemoteFolderViewPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Builds the upload page's query in a field, because navigation may happen later, after
        /// the host popup commits. A subfolder gives "folder=1&amp;sel=N" and a file gives
        /// "folder=0&amp;sel=N", with N its index in the matching list. An item found in neither
        /// list cancels the upload. No item leaves the query empty.
        /// </summary>
        private void DoUpload(ZenteTroDataItem_FILE SelFileItem = null)
        {
            m_StrUploadPageParam = null;
            if (SelFileItem != null)
            {
                m_StrUploadPageParam = "folder=";
                int iSelItem;
                if (SelFileItem.IsFolder)    //--  subfolder
                {
                    iSelItem = App.LocalFolder.Subfolders.IndexOf(SelFileItem);
                    m_StrUploadPageParam += "1";
                }
                else            //--  file
                {
                    iSelItem = App.LocalFolder.Files.IndexOf(SelFileItem);
                    m_StrUploadPageParam += "0";
                }
                if (iSelItem < 0)
                {
                    m_StrUploadPageParam = null;
                    return;
                }
                m_StrUploadPageParam += "&sel=" + iSelItem.ToString();
            }

            if (!App.RemoteFolder.IsRemoteHostSet())
                ShowRemoteHostPopup(OnRemoteHostInfoReady_StartUpload);
            else
                ShowUploadPage();
        }

        private void OnRemoteHostInfoReady_StartUpload(object sender, PopupDialogBase.CommitEventArgs e)
        {
            if (App.RemoteFolder.SetRemoteHost(e.UserInput))
                ShowUploadPage();
        }

        /// <summary>
        /// Example: a file at index 4 gives
        /// "/FileTransferPage.xaml?mode=upload&amp;folder=0&amp;sel=4"; with no parameter only
        /// mode=upload is sent.
        /// </summary>
        private void ShowUploadPage()
        {
            string strUploadPage = "/FileTransferPage.xaml?mode=upload";
            if (!String.IsNullOrEmpty(m_StrUploadPageParam))
                strUploadPage += "&" + m_StrUploadPageParam;
            NavigationService.Navigate(new Uri(strUploadPage, UriKind.Relative));
        }

        private void AppBar_OnRefresh(object sender, EventArgs e)
        {
            FolderView.RefreshContent();
        }

        private void AppBar_OnSelectUnselectAll(object sender, EventArgs e)
        {
            FolderView.ToggleSelectAllFiles();
        }

        private void AppBar_OnCopy(object sender, EventArgs e)
        {
            // No item is passed, so the selected files are copied after the selection check.
            DoCopyOrMove(false);
        }

        private void AppBar_OnMove(object sender, EventArgs e)
        {
            DoCopyOrMove(true);
        }

        private void AppBar_OnDelete(object sender, EventArgs e)
        {
            DoDelete();
        }

        private void AppBar_OnSetRemoteComputer(object sender, EventArgs e)
        {
            // The dialog's commit button gets a different label here. The result of SetRemoteHost
            // is ignored and no navigation follows.
            ShowRemoteHostPopup(OnRemoteHostInfoReady_SetRemoteComputer, "确定 ");
        }

        private void OnRemoteHostInfoReady_SetRemoteComputer(object sender, PopupDialogBase.CommitEventArgs e)
        {
            App.RemoteFolder.SetRemoteHost(e.UserInput);
        }

        /// <summary>
        /// Shows the host dialog first. Only when Show succeeds does it replace the button label if
        /// one is given, attach the commit handler and register the popup; otherwise the dialog is
        /// hidden and nothing is registered.
        /// </summary>
        private void ShowRemoteHostPopup(PopupDialogBase.CommitEventHandler OnCommitEventHandler, string StrCommitButtonText = null)
        {
            RemoteHostPopup dlgSetRemoteComputer = new RemoteHostPopup();
            if (dlgSetRemoteComputer.Show())
            {
                if (!String.IsNullOrEmpty(StrCommitButtonText))
                    dlgSetRemoteComputer.SetCommitButtonText(StrCommitButtonText);
                dlgSetRemoteComputer.OnCommit += OnCommitEventHandler;
                DoPopupDlg(dlgSetRemoteComputer);
            }
            else
                dlgSetRemoteComputer.Hide();
        }

        private void AppBar_OnAbout(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }

        private void AppBar_OnCreateSubfolder(object sender, EventArgs e)
        {
            CreateFolderPopup dlgCreatingFolder = new CreateFolderPopup();
            // The commit goes straight to FolderView.OnCreateFolder; the page only tracks the
            // popup.
            if (dlgCreatingFolder.Show())
            {
                dlgCreatingFolder.OnCommit += FolderView.OnCreateFolder;
                DoPopupDlg(dlgCreatingFolder);
            }
            else
                dlgCreatingFolder.Hide();
        }

        #endregion //AppBar Button Handlers

        //#############################################################################################
        #region - Context Menu Action Handlers

        private void OnContextMenu_FileCopy(object sender, PopupDialogBase.CommitEventArgs e)
        {
            (sender as PopupDialogBase).OnCommit -= OnContextMenu_FileCopy;
            // With a context-menu target, that one item is copied to the folder named by
            // e.UserInput, and success keeps its highlight. With no target, which is the app-bar
            // path, FolderView copies its selection.
            if (m_ContextMenuTargetItem != null)
            {
                if (FolderView.Copy(m_ContextMenuTargetItem.Content as ZenteTroDataItem_FILE, e.UserInput))
                    m_bRetainContextMenuTargetItem = true;
            }
            else
                FolderView.Copy(null, e.UserInput);
        }

        private void OnContextMenu_FileMove(object sender, PopupDialogBase.CommitEventArgs e)
        {
            (sender as PopupDialogBase).OnCommit -= OnContextMenu_FileMove;
            // Same split as copy: a single target item, or FolderView's selection when there is no
            // target. Only a successful single-item move keeps the highlight.
            if (m_ContextMenuTargetItem != null)
            {
                if (FolderView.Move(m_ContextMenuTargetItem.Content as ZenteTroDataItem_FILE, e.UserInput))
                    m_bRetainContextMenuTargetItem = true;
            }
            else
                FolderView.Move(null, e.UserInput);
        }

        private void OnContextMenu_FileRename(object sender, PopupDialogBase.CommitEventArgs e)
        {
            (sender as PopupDialogBase).OnCommit -= OnContextMenu_FileRename;
            if (m_ContextMenuTargetItem != null)
            {
                // CheckName takes the name by ref, so the name passed to Rename is the checked
                // one. A rejected name or a failed rename leaves retain false, so the highlight is
                // cleared when the popup closes.
                string strNewName = e.UserInput;
                if (ZenteTroData_FolderBase.CheckName(ref strNewName, false))
                {
                    if (FolderView.Rename(m_ContextMenuTargetItem.Content as ZenteTroDataItem_FILE, strNewName))
                        m_bRetainContextMenuTargetItem = true;
                }
            }
        }

        #endregion       
    }
}
