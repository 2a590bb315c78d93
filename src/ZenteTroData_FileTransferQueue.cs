/*
 * Builds and walks a queue of file and folder transfers between the app's local and remote
 * folders, with the direction fixed by the mode given at construction. The list is seeded from the
 * source folder's current selection. The caller then keeps taking the next queued item. For a
 * folder item it asks the target folder to create the matching folder and the source folder to
 * list its content, which replaces the folder entry in place with its files and subfolders. Both
 * asynchronous steps report back through callbacks that raise the queue's own events, and the
 * current index is the state these steps share. The queue and its items can be written to, and
 * rebuilt from, a binary stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace VelroZa
{
    public class ZenteTroData_FileTransferQueue : INotifyPropertyChanged
    {
        public enum EnumMode { download, upload }

        public ObservableCollection<ZenteTroDataItem_TRANSFER> Items
        {
            get; private set;
        }

        /// <summary>
        /// Position of the item being worked on. It is -1 before the first GetNextItem call and
        /// after either InitList.
        /// </summary>
        private int m_iCurrentItemIndex = -1;

        private EnumMode m_enMode;

        public event EventHandler OnTargetFolderChecked;
        public event EventHandler OnResolveFolderCompleted;

        public EnumMode Mode { get { return m_enMode; } }
        /// <summary>
        /// Gives "download" or "upload", taken straight from the enum name.
        /// </summary>
        public string TransferCaption { get { return m_enMode.ToString().ToLower(); } }
        public string LocalPath { get { return ZenteTroData_FolderBase.GetPathDisplayText(App.LocalFolder.GetPath()); } }
        /// <summary>
        /// Formats as host, path separator, path, for example "host » path".
        /// </summary>
        public string RemotePath { get { return string.Format("{0} {1} {2}", App.RemoteFolder.GetHostAddress(), DefaultValues.DisplayText_PathSeparatorChar, ZenteTroData_FolderBase.GetPathDisplayText(App.RemoteFolder.GetPath())); } }

        public ZenteTroData_FileTransferQueue(EnumMode Mode)
        {
            m_enMode = Mode;
            Items = new ObservableCollection<ZenteTroDataItem_TRANSFER>();
        }

        /// <summary>
        /// Download reads from the remote folder and writes to the local one; upload is the
        /// reverse, as GetTargetFolder mirrors.
        /// </summary>
        private ZenteTroData_FolderBase GetSourceFolder() { if (m_enMode == EnumMode.download) { return App.RemoteFolder; } else { return App.LocalFolder; } }
        private ZenteTroData_FolderBase GetTargetFolder() { if (m_enMode == EnumMode.download) { return App.LocalFolder; } else { return App.RemoteFolder; } }

        /// <summary>
        /// Seeds the queue with a single entry: the subfolder or file at the given index in the
        /// source folder. A negative or out-of-range index, or no source folder, leaves the queue
        /// empty.
        /// </summary>
        public void InitList(int iSelItemIndex, bool bIsFolder)
        {
            ZenteTroData_FolderBase folder = GetSourceFolder();
            Items.Clear(); m_iCurrentItemIndex = -1;
            if (folder == null || iSelItemIndex < 0) { return; }
            ObservableCollection<ZenteTroDataItem_FILE> collSubitems = bIsFolder ? folder.Subfolders : folder.Files;
            if (iSelItemIndex < collSubitems.Count)
            {
                Items.Add(new ZenteTroDataItem_TRANSFER(collSubitems[iSelItemIndex].Name, collSubitems[iSelItemIndex].Size, bIsFolder));
            }
        }
        /// <summary>
        /// Seeds the queue with every selected file of the source folder, in list order. Selected
        /// subfolders are not added here.
        /// </summary>
        public void InitList()
        {
            ZenteTroData_FolderBase folder = GetSourceFolder();
            Items.Clear(); m_iCurrentItemIndex = -1;
            if (folder == null) { return; }
            for (int l = folder.Files.Count, i = 0; i < l; i++)
            {
                if (folder.Files[i].IsSelected)
                {
                    Items.Add(new ZenteTroDataItem_TRANSFER(folder.Files[i].Name, folder.Files[i].Size));
                }
            }
        }

        /// <summary>
        /// Scans forward from the current index and returns the first item still queued, leaving
        /// the index on it. It does not step past the returned item, so the caller must change that
        /// item's state before calling again, or the same item comes back. It returns null once the
        /// end is reached.
        /// </summary>
        public ZenteTroDataItem_TRANSFER GetNextItem()
        {
            if (m_iCurrentItemIndex < 0) { m_iCurrentItemIndex = 0; }
            while (m_iCurrentItemIndex < Items.Count)
            {
                if (Items[m_iCurrentItemIndex].ProgressState == ZenteTroDataItem_TRANSFER.EnumProgressState.queued)
                {
                    return Items[m_iCurrentItemIndex];
                }
                m_iCurrentItemIndex++;
            }
            return null;
        }

        public ZenteTroDataItem_TRANSFER GetCurrentItem()
        {
            if (m_iCurrentItemIndex >= 0 && m_iCurrentItemIndex < Items.Count)
            {
                return Items[m_iCurrentItemIndex];
            }
            return null;
        }

        /// <summary>
        /// Joins the item's relative path to the current remote and local folder paths. It returns
        /// false, with both outputs null, when the item is null or its path is empty.
        /// </summary>
        private bool GetItemPath(ZenteTroDataItem_TRANSFER SelItem, out string StrPath_SOURCE, out string StrPath_TARGET)
        {
            StrPath_SOURCE = null; StrPath_TARGET = null;
            if (SelItem != null)
            {
                string StrSubpath = SelItem.GetFilePath();
                if (!string.IsNullOrEmpty(StrSubpath))
                {
                    if (m_enMode == EnumMode.download)
                    {
                        StrPath_SOURCE = AppUtil.CombinePath(App.RemoteFolder.GetPath(), StrSubpath);
                        StrPath_TARGET = AppUtil.CombinePath(App.LocalFolder.GetPath(), StrSubpath);
                    }
                    else
                    {
                        StrPath_SOURCE = AppUtil.CombinePath(App.LocalFolder.GetPath(), StrSubpath);
                        StrPath_TARGET = AppUtil.CombinePath(App.RemoteFolder.GetPath(), StrSubpath);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the target folder to create the folder matching the item and returns true once the
        /// request is sent. The outcome arrives later through OnCreateFolderCompleted, which raises
        /// OnTargetFolderChecked.
        /// </summary>
        public bool EnsureTargetFolder(ZenteTroDataItem_TRANSFER SelFolderItem, EventHandler OnTargetFolderChecked)
        {
            ZenteTroData_FolderBase folderTarget = GetTargetFolder();
            string StrPath_SOURCE, StrPath_TARGET;
            if (folderTarget != null && GetItemPath(SelFolderItem, out StrPath_SOURCE, out StrPath_TARGET))
            {
                // The parameter shadows the event of the same name, so the caller's handler is
                // added to the queue's event here.
                this.OnTargetFolderChecked += OnTargetFolderChecked;
                folderTarget.CreateFolder(StrPath_TARGET, OnCreateFolderCompleted);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles the create-folder result. Any failure, or missing arguments, marks the current
        /// item aborted. The queue's event is raised either way, so the caller resumes in both
        /// cases.
        /// </summary>
        private void OnCreateFolderCompleted(object sender, ZenteTroData_FolderBase.FileTaskCompletedEventArgs e)
        {
            ZenteTroData_FolderBase folderTarget = GetTargetFolder();
            if (folderTarget != null)
            {
                // Detaches this handler from the target folder's completion event so later tasks
                // on that folder do not call it again.
                folderTarget.OnFileTaskCompleted -= OnCreateFolderCompleted;
            }
            if (e == null || !e.Success)
            {
                ZenteTroDataItem_TRANSFER CurrentItem = GetCurrentItem();
                if (CurrentItem != null) { CurrentItem.ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.aborted; }
            }

            if (OnTargetFolderChecked != null) { OnTargetFolderChecked(this, null); }  // WP7: 从客户端队列对话框继续
        }

        /// <summary>
        /// Requests the content listing of the item's source path; the reply arrives in
        /// OnFolderContentReady, which raises OnResolveFolderCompleted.
        /// </summary>
        public bool ResolveFolder(ZenteTroDataItem_TRANSFER SelFolderItem, EventHandler OnResolveFolderCompleted)
        {
            ZenteTroData_FolderBase folderSource = GetSourceFolder();
            string StrPath_SOURCE, StrPath_TARGET;
            if (folderSource != null && GetItemPath(SelFolderItem, out StrPath_SOURCE, out StrPath_TARGET))
            {
                this.OnResolveFolderCompleted += OnResolveFolderCompleted;
                folderSource.GetFolderContent(StrPath_SOURCE, OnFolderContentReady);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the current item done. If that item is a folder, the folder entry is swapped for
        /// its listed children, each carrying the folder's relative path as its parent.
        /// </summary>
        private void OnFolderContentReady(object sender, ZenteTroData_FolderBase.FolderContentReadyEventArgs e)
        {
            ZenteTroData_FolderBase folderSource = GetSourceFolder();
            if (folderSource != null)
            {
                folderSource.OnFolderContentReady -= OnFolderContentReady;
            }

            ZenteTroDataItem_TRANSFER CurrentItem = GetCurrentItem();
            if (CurrentItem != null)
            {
                CurrentItem.ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.done;
                if (CurrentItem.IsFolder)
                {
                    // The children go in at the folder's old index, so the unchanged current index
                    // now points at the first child and GetNextItem continues with it. New items
                    // start as queued, the enum's first value.
                    int i = Items.IndexOf(CurrentItem);
                    string StrParentPath = CurrentItem.GetFilePath();
                    Items.Remove(CurrentItem);
                    if (e.SubfolderList != null)
                    {
                        int j = e.SubfolderList.Count;
                        // Inserting each list backwards at the same index keeps its order, and
                        // files end up ahead of subfolders. For [A, F, B], subfolders [s1, s2] and
                        // files [f1, f2], the result is [A, f1, f2, s1, s2, B].
                        while (--j >= 0) { ZenteTroDataItem_FILE item = e.SubfolderList[j]; Items.Insert(i, new ZenteTroDataItem_TRANSFER(item.Name, item.Size, true, StrParentPath)); }
                    }
                    if (e.FileList != null)
                    {
                        int j = e.FileList.Count;
                        while (--j >= 0) { ZenteTroDataItem_FILE item = e.FileList[j]; Items.Insert(i, new ZenteTroDataItem_TRANSFER(item.Name, item.Size, false, StrParentPath)); }
                    }
                }
            }

            if (OnResolveFolderCompleted != null) { OnResolveFolderCompleted(this, null); }  // WP7: 从客户端队列对话框继续
        }

        /// <summary>
        /// Writes the mode, the current index, the item count, and then each item.
        /// CreateFromSavedStates reads back in exactly this order.
        /// </summary>
        public void SaveStates(BinaryWriter SaveTo)
        {
            SaveTo.Write((int)m_enMode);
            SaveTo.Write(m_iCurrentItemIndex);
            SaveTo.Write(Items.Count);
            for (int i = 0; i < Items.Count; i++) { Items[i].SaveStates(SaveTo); }
        }

        /// <summary>
        /// Rebuilds a queue written by SaveStates.
        /// </summary>
        public static ZenteTroData_FileTransferQueue CreateFromSavedStates(BinaryReader LoadFrom)
        {
            ZenteTroData_FileTransferQueue t = new ZenteTroData_FileTransferQueue((EnumMode)LoadFrom.ReadInt32());
            t.m_iCurrentItemIndex = LoadFrom.ReadInt32();
            for (int i = LoadFrom.ReadInt32(); i > 0; i--) { t.Items.Add(ZenteTroDataItem_TRANSFER.CreateFromSavedStates(LoadFrom)); }
            // Only the last item that was active when saved is set back to queued, so GetNextItem
            // picks that interrupted transfer up again.
            for (int i = t.Items.Count - 1; i >= 0; i--)
            {
                if (t.Items[i].ProgressState == ZenteTroDataItem_TRANSFER.EnumProgressState.active)
                {
                    t.Items[i].ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.queued;
                    break;
                }
            }
            return t;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string StrPropertyName) { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(StrPropertyName)); } }
    }

    /// <summary>
    /// One queue entry: a file or folder name, an optional parent path relative to the queue's base
    /// folders, a size, the bytes moved so far and a progress state, with change notifications for
    /// UI binding.
    /// </summary>
    public class ZenteTroDataItem_TRANSFER : INotifyPropertyChanged
    {
        public enum EnumProgressState { queued, active, done, aborted };

        public string FileName { get { return m_StrFileName; } }
        public string GetFilePath() { return AppUtil.CombinePath(m_StrFolderPath, m_StrFileName); }
        public bool IsFolder { get { return m_bIsFolder; } }
        /// <summary>
        /// Only a folder in the active state, which is being listed, reports indeterminate
        /// progress.
        /// </summary>
        public bool IsProgressIndeterminate { get { if (m_bIsFolder && m_enProgressState == EnumProgressState.active) { return true; } return false; } }

        /// <summary>
        /// Changing the size only refreshes TargetStatusText.
        /// </summary>
        public long FileSize
        {
            get { return m_iFileSize; }
            set
            {
                if (m_iFileSize != value)
                {
                    m_iFileSize = value;
                    NotifyPropertyChanged("TargetStatusText");
                }
            }
        }

        public long TransferredSize
        {
            get { return m_iTransferredSize; }
            set
            {
                if (m_iTransferredSize != value)
                {
                    m_iTransferredSize = value;
                    NotifyPropertyChanged("FileTransferProgress");
                    NotifyPropertyChanged("CurrentStatusText");
                }
            }
        }

        /// <summary>
        /// A folder shows the listing text while active, otherwise its state and a folder label. An
        /// active file shows the bytes moved so far, with a finishing note once they equal a
        /// positive size. Any other file shows its state, plus its size when the size is known. A
        /// non-empty parent path is appended after a separator in every case.
        /// </summary>
        public string CurrentStatusText  // WP7: 空格解决图表重叠问题 (48); 加空格让进度条动画滑动(33); SilverLight: ProgressBar.IsIndeterminate属性不支持User Binding, 只使用静态文本形式换代替
        {
            get
            {
                string StrState = string.Empty;
                if (m_bIsFolder)
                {
                    if (m_enProgressState == EnumProgressState.active) { StrState = "建立文件列表...            "; } else { StrState = m_enProgressState.ToString().ToUpper() + " • 文件夹   "; }
                }
                else if (m_enProgressState == EnumProgressState.active)
                {
                    StrState = AppUtil.GetFileSizeAsString(m_iTransferredSize);
                    if (m_iFileSize > 0 && m_iFileSize == m_iTransferredSize) { StrState += " (正在完成...)      "; }
                }
                else
                {
                    if (m_iFileSize < 0) { StrState = m_enProgressState.ToString().ToUpper(); } else { StrState = m_enProgressState.ToString().ToUpper() + DefaultValues.DisplayText_ItemSeparator + AppUtil.GetFileSizeAsString(m_iFileSize); }
                }
                if (!string.IsNullOrEmpty(m_StrFolderPath)) { StrState += DefaultValues.DisplayText_ItemSeparator + m_StrFolderPath; }
                return StrState;
            }
        }

        public string TargetStatusText
        {
            get
            {
                // A size of -1 means unknown, and folders show no size, so both yield empty text.
                if (m_bIsFolder || m_iFileSize < 0) { return string.Empty; }
                return AppUtil.GetFileSizeAsString(m_iFileSize);
            }
        }

        public double FileTransferProgress
        {
            // Gives a percentage, for example 512 of 2048 bytes gives 25.0. It stays at 0 when the
            // size is unknown or zero.
            get { if (m_iFileSize > 0) { return (m_iTransferredSize * 100.0d / m_iFileSize); } return 0.0d; }
        }

        public EnumProgressState ProgressState
        {
            get
            {
                return m_enProgressState;
            }
            set
            {
                // A state change can alter every derived display value, so all four bindings are
                // refreshed.
                if (m_enProgressState != value)
                {
                    m_enProgressState = value;
                    NotifyPropertyChanged("ProgressState");
                    NotifyPropertyChanged("FileTransferProgress");
                    NotifyPropertyChanged("CurrentStatusText");
                    NotifyPropertyChanged("TargetStatusText");
                }
            }
        }

        private string m_StrFileName;
        private string m_StrFolderPath;
        /// <summary>
        /// The default of -1 means the size is unknown.
        /// </summary>
        private long m_iFileSize = -1;
        private long m_iTransferredSize;
        private bool m_bIsFolder;
        private EnumProgressState m_enProgressState;

        public ZenteTroDataItem_TRANSFER(string StrFileName, long iFileSize = -1, bool bIsFolder = false, string StrFolderPath = null)
        {
            m_StrFileName = StrFileName; m_StrFolderPath = StrFolderPath;
            m_iFileSize = iFileSize;
            m_bIsFolder = bIsFolder;
        }

        /// <summary>
        /// Null strings are written as empty, so a restored item has an empty rather than a null
        /// folder path.
        /// </summary>
        public void SaveStates(BinaryWriter SaveTo)
        {
            SaveTo.Write(m_StrFileName ?? string.Empty);
            SaveTo.Write(m_iFileSize);
            SaveTo.Write(m_bIsFolder);
            SaveTo.Write(m_StrFolderPath ?? string.Empty);
            SaveTo.Write(m_iTransferredSize);
            SaveTo.Write((int)m_enProgressState);
        }

        public static ZenteTroDataItem_TRANSFER CreateFromSavedStates(BinaryReader LoadFrom)
        {
            // The constructor arguments are evaluated left to right, matching the write order:
            // name, size, folder flag, folder path. The bytes moved and the state are then set
            // directly on the fields, without raising change notifications.
            ZenteTroDataItem_TRANSFER t = new ZenteTroDataItem_TRANSFER(LoadFrom.ReadString(), LoadFrom.ReadInt64(), LoadFrom.ReadBoolean(), LoadFrom.ReadString());
            t.m_iTransferredSize = LoadFrom.ReadInt64();
            t.m_enProgressState = (EnumProgressState)LoadFrom.ReadInt32();
            return t;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string StrPropertyName) { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(StrPropertyName)); } }
    }
}
