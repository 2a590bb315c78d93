/*
 * Phone page that shows the current remote folder through the FolderView control. It rebuilds the
 * application bar for file or subfolder mode, and it hosts popups: item context menus, remote host
 * entry and folder creation. m_PopupDlg marks an open popup; while it is set, FolderView ignores
 * input and the back key goes to the popup first. A context-menu choice flows from the popup's
 * OnSelected, through a dispatcher hop, to ItemContextMenu_COMMIT, which downloads, opens, browses
 * or deletes. The selected item stays highlighted until that work is done. A chosen picture is
 * copied into a temporary file in isolated storage, then the page navigates to the transfer page
 * to upload it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace VelroZa
{
	public partial class RemoteFolderViewPage : PhoneApplicationPage
	{
		private const string _CONST_AppBarMenuText_UploadFromPicturesHub		= "上传图片中心                  ";
		private const string _CONST_AppBarMenuText_SelectUnselectAll			= "select or unselect all";	// do not localize this
		/// <summary>
		/// Shared by the app bar menu and the context menus, so Delete has the same label in both
		/// places.
		/// </summary>
		private const string _CONST_AppBarMenuText_Delete						= "删除    ";
		private const string _CONST_AppBarMenuText_ChangeRemoteComputer	= "更改远程计算机               ";

		/// <summary>
		/// Non-null only while a popup opened through DoPopupDlg is showing; it is cleared by
		/// OnPopupDlgClosed or by the back key.
		/// </summary>
		private PopupDialogBase							m_PopupDlg					= null;
		private ListBoxItem                             m_ContextMenuTargetItem		= null; // ContextMenu shows on this selected item in FolderView.
																								//  It is expected to be valid if and only if ContextMenuPopup is currently displayed.
		private bool									m_bRetainContextMenuTargetItem = false;		// keep m_ContextMenuTargetItem valid even if ContextMenu is closed.
																									// This would allow OnPopupDlgClosed to skip the UpdateSelectedItemVisual call if not necessary.

		private PhotoChooserTask						m_PhotoChooser				= null;


		private enum EnumAppBarMode
		{
			none,
			files,
			subfolders
		}
		/// <summary>
		/// Starts as files, so a first LoadAppBar(files) rebuilds nothing and keeps the existing
		/// bar; only a change of mode rebuilds it.
		/// </summary>
		private EnumAppBarMode							m_enAppBarMode				= EnumAppBarMode.files;

		// Constructor
		public RemoteFolderViewPage()
		{
			InitializeComponent();

			// The accent label shows the host address; OnNewRemoteHostInfoReady refreshes it when
			// the host changes.
			FolderView.SetFolderAccentLabel (App.RemoteFolder.GetHostAddress());
			FolderView.OnUpdateAppBar += new System.EventHandler (OnUpdateAppBar);
			FolderView.OnItemContextMenu += new FolderViewCtrl.ItemContextMenuEventHandler (OnItemContextMenu);

			OrientationChanged += RemoteFolderViewPage_OrientationChanged;
		}

		// RemoteFolderViewPage_OrientationChanged -------------------------------------------------------------------------

		void RemoteFolderViewPage_OrientationChanged (object sender, OrientationChangedEventArgs e)
		{
			// if the orientation get changed while context menu is opened, close it
			if ((m_PopupDlg != null) && m_PopupDlg is ContextMenuPopup)
			{
				m_PopupDlg.Hide();
			}

		}	// RemoteFolderViewPage_OrientationChanged


		// Navigation function overridden.
		protected override void OnNavigatedTo (System.Windows.Navigation.NavigationEventArgs e)
		{
			base.OnNavigatedTo(e);

			// Pending HTTP requests are cancelled before the content is bound again.
			FolderView.ShowProgressBar (true, true);
			App.RemoteFolder.CancelAnyHttpRequest();

			// The folder reloads only when it was never loaded or is flagged for refresh;
			// otherwise the cached content is rebound, the progress bar is hidden and the marked
			// file is highlighted.
			if (!App.RemoteFolder.IsLoaded() || App.RemoteFolder.IsFlagSet_RefreshContent())
			{
				Dispatcher.BeginInvoke (() =>
				{
					FolderView.BindFolderData (App.RemoteFolder);
					FolderView.RefreshContent();
				});
			}
			else
			{
				Dispatcher.BeginInvoke (() =>
				{
					FolderView.BindFolderData (App.RemoteFolder);
					FolderView.ShowProgressBar (false, true);
					FolderView.HighlightMarkedFileItem();	// Visualize the marked item.
				});
			}

		}	// OnNavigatedTo

		// Navigation function overridden.
		protected override void OnNavigatedFrom (System.Windows.Navigation.NavigationEventArgs e)
		{
			// Removing a new delegate instance works because delegates compare equal by target and
			// method.
			App.RemoteFolder.OnContentLoaded	-= new System.EventHandler (FolderView.OnContentLoaded);

			// Stores whether the subfolder list was showing, so the folder can start with that
			// list next time.
			App.RemoteFolder.SetFlag_StartWithSubfolderList (FolderView.IsSubfolderView);

			base.OnNavigatedFrom(e);
		}

		protected override void OnBackKeyPress (System.ComponentModel.CancelEventArgs e)
		{
			// Handling order: an open popup gets the key first, then FolderView, and only then
			// normal back navigation.
			if (m_PopupDlg != null)
			{
				e.Cancel = true;

				if (m_PopupDlg.HandleBackButtonPress())
					return;

				// The popup did not consume the key, so it is closed and forgotten, and the key is
				// still cancelled.
				m_PopupDlg.Hide();
				m_PopupDlg = null;
				return;
			}

			if (FolderView.HandleBackButtonPress())
			{
				e.Cancel = true;
				return;
			}

			base.OnBackKeyPress(e);
		}

		// msc --------------------------------------------------------------------------------

		private void DoPopupDlg (PopupDialogBase NewPopupDlg)
		{
			FolderView.IsHitTestVisible = false;

			// Cleared for each new popup, so a flag left from an earlier context menu cannot stop
			// the highlight from being cleared.
			m_bRetainContextMenuTargetItem = false;

			m_PopupDlg = NewPopupDlg;
			m_PopupDlg.OnClosed += new EventHandler (OnPopupDlgClosed);
		}

		private void OnPopupDlgClosed (object sender, EventArgs e)
		{
			m_PopupDlg = null;

			// When a menu choice is pending, ItemContextMenu_COMMIT clears the highlight itself
			// after it acts.
			if (!m_bRetainContextMenuTargetItem)
				FolderView.UpdateSelectedItemVisual (m_ContextMenuTargetItem, false);

			FolderView.IsHitTestVisible = true;
		}

		// OnUpdateAppBar -----------------------------------------------------------------

		private void OnUpdateAppBar (object sender, System.EventArgs e)
		{
			if (FolderView.IsSubfolderView)
			{
				LoadAppBar (EnumAppBarMode.subfolders);
			}
			else
			{
				LoadAppBar (EnumAppBarMode.files);
			}

		}

		// LoadAppBar
		private void LoadAppBar (EnumAppBarMode enNewMode)
		{
			// Buttons and menu items are rebuilt only on a mode change; the enable state below is
			// applied on every call.
			if (m_enAppBarMode != enNewMode)
			{
				m_enAppBarMode = enNewMode;
				switch (m_enAppBarMode)
				{
				case EnumAppBarMode.subfolders:
					// setup AppBar buttons
					ApplicationBar.Buttons.Clear();
					ApplicationBarIconButton appbarBtn0 = new ApplicationBarIconButton();
					appbarBtn0.IconUri = new Uri ("Images/appbar.refresh.png", UriKind.Relative);
					appbarBtn0.Text = "刷新     ";
					appbarBtn0.Click += new EventHandler (AppBar_OnRefresh);
					ApplicationBar.Buttons.Add (appbarBtn0);
					ApplicationBarIconButton appbarBtn1 = new ApplicationBarIconButton();
					appbarBtn1.IconUri = new Uri ("Images/appbar.create.folder.png", UriKind.Relative);
					appbarBtn1.Text = "新文件夹      ";
					appbarBtn1.Click += new EventHandler (AppBar_OnCreateSubfolder);
					ApplicationBar.Buttons.Add (appbarBtn1);
					ApplicationBarIconButton appbarBtn2 = new ApplicationBarIconButton();
					appbarBtn2.IconUri = new Uri ("Images/appbar.local.png", UriKind.Relative);
					appbarBtn2.Text = "电话   ";
					appbarBtn2.Click += new EventHandler (AppBar_OnLocal);
					ApplicationBar.Buttons.Add (appbarBtn2);

					// setup AppBar menu items
					ApplicationBar.MenuItems.Clear();
					ApplicationBarMenuItem appmi2 = new ApplicationBarMenuItem();
					appmi2.Text = _CONST_AppBarMenuText_ChangeRemoteComputer;
					appmi2.Click += new EventHandler (AppBar_OnChangeRemoteComputer);
					ApplicationBar.MenuItems.Add (appmi2);
					break;

				// none gets the same bar as files.
				case EnumAppBarMode.none:
				case EnumAppBarMode.files:
					// setup AppBar buttons
					ApplicationBar.Buttons.Clear();
					ApplicationBarIconButton appbarBtn0fm = new ApplicationBarIconButton();
					appbarBtn0fm.IconUri = new Uri ("Images/appbar.refresh.png", UriKind.Relative);
					appbarBtn0fm.Text = "刷新     ";
					appbarBtn0fm.Click += new EventHandler (AppBar_OnRefresh);
					ApplicationBar.Buttons.Add (appbarBtn0fm);
					ApplicationBarIconButton appbarBtn1fm = new ApplicationBarIconButton();
					appbarBtn1fm.IconUri = new Uri ("Images/appbar.download.png", UriKind.Relative);
					appbarBtn1fm.Text = "下载      ";
					appbarBtn1fm.Click += new EventHandler (AppBar_OnDownload);
					ApplicationBar.Buttons.Add (appbarBtn1fm);
					ApplicationBarIconButton appbarBtn3fm = new ApplicationBarIconButton();
					appbarBtn3fm.IconUri = new Uri ("Images/appbar.local.png", UriKind.Relative);
					appbarBtn3fm.Text = "电话   ";
					appbarBtn3fm.Click += new EventHandler (AppBar_OnLocal);
					ApplicationBar.Buttons.Add (appbarBtn3fm);

					// setup AppBar menu items
					ApplicationBar.MenuItems.Clear();
					ApplicationBarMenuItem appmi0fm = new ApplicationBarMenuItem();
					appmi0fm.Text = _CONST_AppBarMenuText_UploadFromPicturesHub;
					appmi0fm.Click += new EventHandler (AppBar_OnUploadFromPicturesHub);
					ApplicationBar.MenuItems.Add (appmi0fm);
					ApplicationBarMenuItem appmi1fm = new ApplicationBarMenuItem();
					appmi1fm.Text = "全选或全部取消               ";
					appmi1fm.Click += new EventHandler (AppBar_OnSelectUnselectAll);
					ApplicationBar.MenuItems.Add (appmi1fm);
					ApplicationBarMenuItem appmi3fm = new ApplicationBarMenuItem();
					appmi3fm.Text = _CONST_AppBarMenuText_Delete;
					appmi3fm.Click += new EventHandler (AppBar_OnDelete);
					ApplicationBar.MenuItems.Add (appmi3fm);
					ApplicationBarMenuItem appmi2fm = new ApplicationBarMenuItem();
					appmi2fm.Text = _CONST_AppBarMenuText_ChangeRemoteComputer;
					appmi2fm.Click += new EventHandler (AppBar_OnChangeRemoteComputer);
					ApplicationBar.MenuItems.Add (appmi2fm);
					break;

				default:
					break;
				}
			}

			// special handling for PopupDlgs
			if (m_PopupDlg != null)
			{
				// While a popup is open, the bar stays disabled even after a mode change.
				AppUtil.EnableCurrentAppBar (false);
			}
			else
			{
				AppUtil.EnableCurrentAppBar (true);
				ApplicationBar.IsMenuEnabled=true;
			}

		}	// LoadAppBar


		private void OnItemContextMenu (object sender, FolderViewCtrl.ItemContextMenuEventArgs e)
		{
			// Resetting first means a rejected item leaves no stale target behind.
			m_ContextMenuTargetItem = null;
			if (e.SelectedItem == null || e.SelectedItem.Content == null || !(e.SelectedItem.Content is ZenteTroDataItem_FILE))
				return;

			ShowItemContextMenu (e.SelectedItem);
			
		}	// OnItemContextMenu


		private void ShowItemContextMenu (ListBoxItem SelectedItem)
		{
			if (SelectedItem == null)
				return;

			ZenteTroDataItem_FILE SelFileItem = SelectedItem.Content as ZenteTroDataItem_FILE;
			if (SelFileItem == null)
				return;

			// The entry order in these arrays must match the case numbers in
			// ItemContextMenu_COMMIT: folders use 0 = download and 1 = delete; files use 0 =
			// download, 1 = open, 2 = browser and 3 = delete.
			bool bContextMenuDone = false;
			ContextMenuPopup ContextMenu = new ContextMenuPopup();
			if (SelFileItem.IsFolder)
			{
				bContextMenuDone = ContextMenu.Init (
					new string[] {
						"下载      ",
						_CONST_AppBarMenuText_Delete
					});
			}
			else
			{
				bContextMenuDone = ContextMenu.Init (
					new string[] {
						"下载      ",
						"打开  ",
						"Web浏览器     ",
						_CONST_AppBarMenuText_Delete
					});
			}

			if (bContextMenuDone)
			{
				// The target is recorded and highlighted before Show, because Show uses it to
				// place the menu.
				m_ContextMenuTargetItem = SelectedItem;
				FolderView.UpdateSelectedItemVisual (m_ContextMenuTargetItem, true);
				ContextMenu.OnSelected += new ContextMenuPopup.SelectedEventHandler (OnItemContextMenu_Selected);
				ContextMenu.Show (m_ContextMenuTargetItem);
				// Registered after Show succeeded, so the close handler and input blocking apply
				// only to a menu that is actually open.
				DoPopupDlg (ContextMenu);
			}
			else
			{
				ContextMenu.Hide();
				FolderView.UpdateSelectedItemVisual (m_ContextMenuTargetItem, false);
				m_ContextMenuTargetItem = null;
			}

		}	// ShowItemContextMenu


		private void OnItemContextMenu_Selected (object sender, ContextMenuPopup.SelectedEventArgs e)
		{
			(sender as ContextMenuPopup).OnSelected -= new ContextMenuPopup.SelectedEventHandler (OnItemContextMenu_Selected);

			if (m_ContextMenuTargetItem != null)
			{
				// Marks a choice as pending so the closing popup leaves the highlight for
				// ItemContextMenu_COMMIT to clear.
				m_bRetainContextMenuTargetItem = true;
				// The command runs on a later dispatcher pass, after the popup's close handling
				// has finished.
				Dispatcher.BeginInvoke (() =>
				{
					ItemContextMenu_COMMIT (e.SelectedMenuIndex);
				});
			}
		}

		private void ItemContextMenu_COMMIT (int iMenuIndex)
		{
			if (m_ContextMenuTargetItem == null)
				return;

			ZenteTroDataItem_FILE SelFileItem = m_ContextMenuTargetItem.Content as ZenteTroDataItem_FILE;
			if (SelFileItem == null)
				return;

			// An index of -1 or any index outside the menu matches no case and only clears the
			// highlight.
			if (SelFileItem.IsFolder)
			{
				switch (iMenuIndex)
				{
				case 0:
					DoDownload (SelFileItem);
					break;

				case 1:
					// A true result returns without clearing the highlight of the deleted item.
					if (DoDelete (SelFileItem))
						return;
					break;
				}
			}
			else
			{
				switch (iMenuIndex)
				{
				case 0:
					DoDownload (SelFileItem);
					break;

				case 1:
					// Select a suitable viewer for the file by inspecting the file extension.
					OpenFile (SelFileItem);
					break;

				case 2:
					WebBrowserTask task = new WebBrowserTask();
					// Example: choosing index 2 on a file opens the system browser at that file's
					// full remote URL.
					task.URL = App.RemoteFolder.GetPathAsFullUrl (SelFileItem.Name);
					task.Show();
					break;

				case 3:
					if (DoDelete (SelFileItem))
						return;
					break;
				}
			}

			// Clearing the highlight here ends the highlight that the retain flag kept after the
			// menu closed.
			FolderView.UpdateSelectedItemVisual (m_ContextMenuTargetItem, false);
		}

		// menu handler ----------------------------------------------------------------


		private void OpenFile (ZenteTroDataItem_FILE SelFileItem)
		{
			if (SelFileItem.IsFolder)
				return;

			// The viewer page receives this index into App.RemoteFolder.Files, not the file name;
			// if the file is not in the list, nothing happens.
			int iFileIdx = App.RemoteFolder.Files.IndexOf (SelFileItem);
			if (iFileIdx < 0)
				return;

			// The web viewer is the default for any type not matched below; appdoc files go to the
			// system browser instead of a page.
			string	StrPathAndQueryPrefix	= @"/FileViewer/WebViewerPage.xaml";
			switch (FileViewer.SelectViewerType (SelFileItem.Name))
			{
			case FileViewer.ViewerType.image:
				StrPathAndQueryPrefix	= @"/FileViewer/ImageViewerPage.xaml";
				break;

			case FileViewer.ViewerType.media:
				StrPathAndQueryPrefix	= @"/FileViewer/MediaPlayerPage.xaml";
				break;

			case FileViewer.ViewerType.appdoc:
				WebBrowserTask task = new WebBrowserTask();
				task.URL = App.RemoteFolder.GetPathAsFullUrl (SelFileItem.Name);
				task.Show();
				return;
			}

			// Example: an image at index 3 gives
			// "/FileViewer/ImageViewerPage.xaml?open=3&remote=1".
			this.NavigationService.Navigate (new Uri (StrPathAndQueryPrefix + "?open=" + iFileIdx.ToString() + "&remote=1", UriKind.Relative));
		}

		private void DoDownload (ZenteTroDataItem_FILE SelFileItem = null)
		{
			// A null item (the app bar Download) navigates with only the mode and no selection
			// parameters.
			string	strNavigationStr = "/FileTransferPage.xaml?mode=download";
			if (SelFileItem != null)
			{
				int	iIndex;
				strNavigationStr += "&folder=";
				if (SelFileItem.IsFolder)
				{
					// folder=1 means sel indexes Subfolders, and folder=0 means it indexes Files.
					// Example: a file at index 2 gives
					// "/FileTransferPage.xaml?mode=download&folder=0&sel=2".
					iIndex = App.RemoteFolder.Subfolders.IndexOf (SelFileItem);
					strNavigationStr += "1";
				}
				else
				{
					iIndex = App.RemoteFolder.Files.IndexOf (SelFileItem);
					strNavigationStr += "0";
				}

				// If the item is not in its list, the page does not navigate.
				if (iIndex < 0)
					return;

				strNavigationStr += "&sel=" + iIndex.ToString();
			}

			base.NavigationService.Navigate (new Uri (strNavigationStr, UriKind.Relative));
		}

		private bool DoDelete (ZenteTroDataItem_FILE SelFileItem = null)
		{
			// A null item from the app bar is passed on to FolderView.Delete as is.
			return FolderView.Delete (SelFileItem);
		}

		private void AppBar_OnDownload (object sender, System.EventArgs e)
		{
			DoDownload();
		}

		private void AppBar_OnRefresh (object sender, System.EventArgs e)
		{
			FolderView.RefreshContent();
		}

		private void AppBar_OnLocal (object sender, System.EventArgs e)
		{
			NavigationService.GoBack();
		}

		private void AppBar_OnChangeRemoteComputer (object sender, System.EventArgs e)
		{
			RemoteHostPopup popupDlg = new RemoteHostPopup();
			if (popupDlg.Show())
			{
				// The commit handler and DoPopupDlg are attached only when Show succeeds;
				// otherwise the popup is hidden at once.
				popupDlg.OnCommit += new PopupDialogBase.CommitEventHandler (OnNewRemoteHostInfoReady);
				DoPopupDlg (popupDlg);
			}
			else
				popupDlg.Hide();
		}

		private void OnNewRemoteHostInfoReady (object sender, PopupDialogBase.CommitEventArgs e)
		{
			// The label and the content refresh only when the new host is accepted.
			if (App.RemoteFolder.SetRemoteHost (e.UserInput))
			{
				FolderView.SetFolderAccentLabel (App.RemoteFolder.GetHostAddress());
				FolderView.RefreshContent();
			}
		}

		private void AppBar_OnSelectUnselectAll (object sender, System.EventArgs e)
		{
			FolderView.ToggleSelectAllFiles();
		}

		private void AppBar_OnDelete (object sender, System.EventArgs e)
		{
			DoDelete();
		}

		private void AppBar_OnCreateSubfolder (object sender, System.EventArgs e)
		{
			CreateFolderPopup popupDlg = new CreateFolderPopup();
			if (popupDlg.Show())
			{
				// The commit goes straight to FolderView, which creates the folder from the user's
				// input.
				popupDlg.OnCommit += new PopupDialogBase.CommitEventHandler (FolderView.OnCreateFolder);
				DoPopupDlg (popupDlg);
			}
			else
				popupDlg.Hide();
		}

		private void AppBar_OnUploadFromPicturesHub (object sender, EventArgs e)
		{
			if (m_PhotoChooser == null)
			{
				// Created on first use; the completion handler detaches it and sets the field to
				// null, so each pick creates a fresh task.
				m_PhotoChooser = new PhotoChooserTask();
				m_PhotoChooser.Completed += new EventHandler<PhotoResult>(PhotoChooser_Completed);
			}
			m_PhotoChooser.Show();
		}

		private void PhotoChooser_Completed (object sender, PhotoResult e)
		{
			if (m_PhotoChooser != null)
			{
				m_PhotoChooser.Completed -= new EventHandler<PhotoResult>(PhotoChooser_Completed);
				m_PhotoChooser = null;
			}

			// A cancelled pick or a missing stream shows a message and stops.
			if ((e.TaskResult != TaskResult.OK) || (e.ChosenPhoto == null))
			{
				MessageBox.Show ("从图片中心上传已被取消或中止 (Zune 软件处于开启状态时，不能访问图片中心。)。                                                                            ");
				return;
			}

			string StrFileName = e.OriginalFileName;
			long	iFileSize = 0;
			if (!string.IsNullOrEmpty (StrFileName))
			{
				// Only the part after the last directory separator is kept as the upload name.
				int iLastChIndex = StrFileName.LastIndexOf (Path.DirectorySeparatorChar);
				if (iLastChIndex >= 0)
					StrFileName = StrFileName.Substring (iLastChIndex + 1);
			}

			if (string.IsNullOrEmpty (StrFileName))
			{
				// If the picker gives no name, a local timestamp in
				// year-month-day-hourminutesecond form with .jpg is used.
				StrFileName = DateTime.Now.ToString ("yyyy-MM-dd-HHmmss") + ".jpg";
			}

			try
			{
				// The temp folder is emptied before the picked image is written.
				AppUtil.EmptyTempFolder();
				using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
				{
					byte[] buffer = new byte[4096];
					using (IsolatedStorageFileStream tempFileStream = AppUtil.OpenTempFileStream (StrFileName, FileMode.Create, isoStore))
					{
						iFileSize = 0;
						int bytesRead;
						// Copies in 4096-byte chunks and adds up the bytes written; that sum
						// becomes the size parameter of the upload.
						while ((bytesRead = e.ChosenPhoto.Read (buffer, 0, buffer.Length)) > 0)
						{
							tempFileStream.Write (buffer, 0, bytesRead);
							iFileSize += bytesRead;
						}
						tempFileStream.Close();
						e.ChosenPhoto.Close();
					}
				}

				Dispatcher.BeginInvoke (() =>
				{
					// Navigation is queued until after this handler returns; the name is escaped
					// because it goes into the query string.
					this.NavigationService.Navigate (new Uri (@"/FileTransferPage.xaml?mode=upload&temp=" + Uri.EscapeDataString (StrFileName) + "&size=" + iFileSize.ToString(), UriKind.Relative));
				});
			}
			catch (Exception ex)
			{
				// On any failure the picked stream is closed, and the exception text is shown only
				// if it is not empty.
				e.ChosenPhoto.Close();
				if (!string.IsNullOrEmpty (ex.Message))
					MessageBox.Show (ex.Message);
			}

		}	// PhotoChooser_Completed

	}	// class RemoteFolderViewPage

}	// namespace VelroZa
