/*
 * Base model for one browsable folder. It keeps the current path, caches the folder's files and
 * subfolders in observable collections for data binding, and tracks how many files are selected
 * and their total size for the FileSysInfo summary. Navigation rewrites the path by cutting or
 * appending segments at the directory separator, then may call Refresh, which clears the caches
 * and marks the folder loaded. The file operations and content queries are virtual; here they
 * answer at once through their events, reporting failure or empty content, so a working data
 * source has to override them. Path, flags, cached items and selection state are written by
 * SaveStates and read back in the same order by LoadStates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Controls;

namespace VelroZa
{
    // 表示数据存储空间中的一个“目录”（文件夹）。
    public class ZenteTroData_FolderBase : INotifyPropertyChanged {
        // 文件或文件夹不存在或者无法访问，已经被移动、重命名或删除。
        protected const string _CONST_StrErrorMsg_InvalidFolderPath = "文件夹不存在或者无法访问                                ";

        // 无法新建文件夹。
        protected const string _CONST_StrErrorMsg_CreateFolderFailed = "无法新建文件夹。                      ";

        // （文件复制失败）
        protected const string _CONST_StrErrorMsg_CopyFailed = "复制失败                  ";

        // （文件移动失败）
        protected const string _CONST_StrErrorMsg_MoveFailed = "移动失败                  ";

        // （文件重命名失败）
        protected const string _CONST_StrErrorMsg_RenameFailed = "重命名失败                   ";

        // （文件删除失败）
        protected const string _CONST_StrErrorMsg_DeleteFailed = "删除失败。                   ";

        // 数据缓存对象。若没有缓存任何数据，对应对象的值为null。
        public ObservableCollection<ZenteTroDataItem_FILE> Files { get; private set; }       // (缓存的文件列表数据)
        /// <summary>
        /// Both collections are created in the constructor and only cleared or refilled afterwards,
        /// so they are never null once the object exists.
        /// </summary>
        public ObservableCollection<ZenteTroDataItem_FILE> Subfolders { get; private set; }  // (缓存的子目录列表数据)

        // 标示目录的当前数据显示状态。
        // 每次重制数据时都设置为 false，用户查看时再置为 true。
        // 其他方法调用 Refresh 时不显示过程。
        protected bool m_bIsLoaded;

        // 文件系统路径。
        protected string m_StrPath;

        // 计算选定文件的总大小和总数量。
        protected long m_iSelectedFiles_SIZE;
        /// <summary>
        /// Only files count toward this number and m_iSelectedFiles_SIZE, never folders.
        /// TrackSelectedFiles and ToggleSelectAllFiles keep them in step with IsSelected,
        /// EmptyContent resets them, and SaveStates and LoadStates carry them across.
        /// </summary>
        protected int m_iSelectedFiles_COUNT;

        // 标记不同事件的 Delegate.
        public delegate void FileTaskCompletedEventHandler(object sender, FileTaskCompletedEventArgs e);
        public delegate void FolderContentReadyEventHandler(object sender, FolderContentReadyEventArgs e);
        /// <summary>
        /// Immutable payload: the values are fixed in the constructor and exposed through getters
        /// only.
        /// </summary>
        public class FileTaskCompletedEventArgs : EventArgs
        {   private bool m_bSuccess;
            private ZenteTroDataItem_FILE m_SourceFileItem;
            private string m_StrMessage;
            public FileTaskCompletedEventArgs(
                bool bSuccess,
                ZenteTroDataItem_FILE SourceFileItem = null, string StrMessage = null)
            {   m_bSuccess = bSuccess;
                m_SourceFileItem = SourceFileItem;
                m_StrMessage = StrMessage;
            }
            public bool Success { get { return m_bSuccess; } }
            public ZenteTroDataItem_FILE SourceFileItem { get { return m_SourceFileItem; } }
            public string Message { get { return m_StrMessage; } }
        }
        /// <summary>
        /// Carries whatever a content query produced. The base class raises it with a null path and
        /// null lists.
        /// </summary>
        public class FolderContentReadyEventArgs : EventArgs
        {   private string m_StrPath;
            private List<ZenteTroDataItem_FILE> m_FileList;
            private List<ZenteTroDataItem_FILE> m_SubfolderList;
            public FolderContentReadyEventArgs(
                string StrPath,
                List<ZenteTroDataItem_FILE> FileList, List<ZenteTroDataItem_FILE> SubfolderList)
            {   m_StrPath = StrPath;
                m_FileList = FileList;
                m_SubfolderList = SubfolderList;
            }
            public string Path { get { return m_StrPath; } }
            public List<ZenteTroDataItem_FILE> FileList { get { return m_FileList; } }
            public List<ZenteTroDataItem_FILE> SubfolderList { get { return m_SubfolderList; } }
        }

        // public events.
        // 文件处理开始。
        public event EventHandler OnFileTaskStarted;
        // 文件处理完成（成功或失败）。
        public event FileTaskCompletedEventHandler OnFileTaskCompleted;
        // 读取到（文件夹、文件）列表数据后通过本事件触发返回。
        public event FolderContentReadyEventHandler OnFolderContentReady;
        // 类成员变量已全部更新完毕。
        public event EventHandler OnContentLoaded;

        // 文件列表的信息显示，：已选项数量和大小、磁盘剩余空间。
        public string FileSysInfo
        {   get
            {   string infoStr = string.Empty;
                // The selection part appears only while at least one file is selected, and the
                // free-space part only while m_iDiskFreeSize is not negative. When both appear
                // they are joined by " / ". With the default of -1 and nothing selected, the
                // result is an empty string.
                if (m_iSelectedFiles_COUNT > 0)
                {   infoStr = "选择       " + AppUtil.GetFileSizeAsString(m_iSelectedFiles_SIZE);
                }
                if (m_iDiskFreeSize >= 0)
                {   if (!string.IsNullOrEmpty(infoStr))
                    {   infoStr += " / ";
                    }
                    infoStr += "剩余   " + AppUtil.GetFileSizeAsString(m_iDiskFreeSize);
                }
                // ToUpper affects the unit text from GetFileSizeAsString; for example, "512 Bytes"
                // is shown as "512 BYTES".
                return infoStr.ToUpper();
            }
        }

        // 已选定文件数量。
        public int SelectedFileCount { get { return m_iSelectedFiles_COUNT; } }

        // 从文件源重新读取目录的数据
        public virtual void Refresh()
        {   EmptyContent();
            // The folder is marked loaded only after EmptyContent, which sets m_bIsLoaded to
            // false. RefreshContent is then cleared so the pending refresh is treated as done.
            // Overrides that reload real data replace this.
            m_bIsLoaded = true;
            SetFlag_RefreshContent(false);        // done.
        }

        // 是否在进行文件任务（复制、移动、重命名、删除）。
        public bool IsFileTaskInProgress()
        {   if (OnFileTaskCompleted == null)
            {   return false;
            }
            // Returns true whenever any handler is attached to OnFileTaskCompleted, regardless of
            // whether an operation is running.
            return true;
        }

        // 获取当前文件任务的状态（返回：是否有文件任务）。
        public virtual bool FileTaskHandler_GetStatus(out int iProgress, out string StrProgressCaption, out string StrProgressType)
        {   iProgress = 0;
            StrProgressCaption = null;
            StrProgressType = null;
            return false;
        }

        // 文件任务执行失败，抛出以事件返回结果。
        private void DoFileTaskFailed(ZenteTroDataItem_FILE SourceFileItem, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   this.OnFileTaskCompleted += OnFileTaskCompleted;
            NotifyFileTaskCompleted(false, SourceFileItem);
        }

        // 文件操作：复制到目录 StrDestPath 下
        public virtual void CopyFile(ZenteTroDataItem_FILE SourceFileItem, string StrDestPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   DoFileTaskFailed(SourceFileItem, OnFileTaskCompleted);
        }

        // 文件操作：移动到目录 StrDestPath 下
        public virtual void MoveFile(ZenteTroDataItem_FILE SourceFileItem, string StrDestPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   DoFileTaskFailed(SourceFileItem, OnFileTaskCompleted);
        }

        // 文件操作：重命名为 StrNewName
        public virtual void RenameFile(ZenteTroDataItem_FILE SourceFileItem, string StrNewName, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   DoFileTaskFailed(SourceFileItem, OnFileTaskCompleted);
        }

        // 文件操作：删除
        public virtual void Delete(ZenteTroDataItem_FILE SourceFileItem, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   DoFileTaskFailed(SourceFileItem, OnFileTaskCompleted);
        }

        // 文件操作：新建目录 StrPath
        public virtual void CreateFolder(string StrPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {   DoFileTaskFailed(null, OnFileTaskCompleted);
        }

        // 获取 StrPath 目录下文件和目录列表
        public virtual void GetFolderContent(string StrPath, FolderContentReadyEventHandler OnFolderContentReady)
        {   this.OnFolderContentReady += OnFolderContentReady;
            // The handler is subscribed and then raised with a null path and null lists, meaning
            // no content. Like DoFileTaskFailed, it leaves the handler attached.
            NotifyFolderContentReady();
        }

        // 获取相邻目录列表
        public virtual void GetSiblingFolderList(FolderContentReadyEventHandler OnFolderContentReady)
        {   this.OnFolderContentReady += OnFolderContentReady;
            NotifyFolderContentReady();
        }

        // 进入子目录
        // bRefresh： 是否自动刷新。
        public virtual bool GotoSubfolder(string StrSubfolderName, bool bRefresh=true)
        {   return false;
        }

        // 获取子目录列表。
        public virtual string[] GetSubfolderList(string StrPath = null)
        {   return null;
        }

        // 构建
        public ZenteTroData_FolderBase()
        {   // 注意：系统 Navigate 的过程会自动再次调用构建函数，这些成员变量会被替换成一个新对象。
            // 但是单例由于仍然还有外部对象引用因此仍能继续使用。
            Files = new ObservableCollection<ZenteTroDataItem_FILE>();
            // Files and Subfolders are filled in place and never reassigned after this point, so
            // bindings made to them keep working.
            Subfolders = new ObservableCollection<ZenteTroDataItem_FILE>();
        }

        // 获取当前目录
        public string GetPath() { return m_StrPath; }
        // 判断目录是否已经打开
        public bool IsLoaded() { return m_bIsLoaded; }
        // 设置当前目录。
        // bRefresh： 是否自动刷新。
        public void SetPath(string StrNewPath, bool bRefresh = true)
        {   m_StrPath = StrNewPath;
            // The new path counts as not loaded until a refresh runs. Passing bRefresh false
            // leaves the old cached lists in place.
            m_bIsLoaded = false;
            if (bRefresh)
            {   Refresh();
            }
        }
        // 进入相邻目录。
        public bool GotoSiblingFolder(string StrSiblingFolderName)
        {   if (string.IsNullOrEmpty(StrSiblingFolderName))
            {   return false;
            }
            // The last separator splits off the current folder name, and the sibling name replaces
            // it. For example, "Docs\Old" with "New" becomes "Docs\New". A path with no separator,
            // or one only at index 0, becomes the sibling name alone. Neither Refresh nor
            // m_bIsLoaded is touched here.
            int iPos = m_StrPath.LastIndexOf(Path.DirectorySeparatorChar);
            if (iPos > 0)
            {   m_StrPath = Path.Combine(m_StrPath.Substring(0, iPos), StrSiblingFolderName);
                return true;
            }
            m_StrPath = StrSiblingFolderName;
            return true;
        }
        // 清空已获取的数据。
        public void EmptyContent()
        {   m_iSelectedFiles_SIZE = 0;
            m_iSelectedFiles_COUNT = 0;
            m_bIsLoaded = false;
            ClearMarkedFileIndex();
            // Clearing the observable collections raises their change events, so any bound lists
            // empty at once.
            Files.Clear();
            Subfolders.Clear();
            NotifyPropertyChanged("FileSysInfo");
        }
        // 分解当前目录的路径。
        public string[] GetPathElements()
        {   if (string.IsNullOrEmpty(m_StrPath))
            {   return null;
            }
            // The root (null or empty path) gives null rather than an empty array.
            return m_StrPath.Split(Path.DirectorySeparatorChar);
        }
        // 判断是否为根目录。
        public bool IsRoot()
        {   return string.IsNullOrEmpty(m_StrPath);
        }
        // 进入父目录。
        // bRefresh： 是否自动刷新。
        public bool GotoParentFolder(bool bRefresh = true)
        {   if (string.IsNullOrEmpty(m_StrPath))
            {   return false;
            }
            // The last segment is removed, so "Docs\Old" becomes "Docs". A single-segment path
            // becomes null, which is the root; at the root the method returns false and leaves
            // everything unchanged.
            int iPos = m_StrPath.LastIndexOf(Path.DirectorySeparatorChar);
            if (iPos > 0)
            {   m_StrPath = m_StrPath.Substring(0, iPos);
            }
            else
            {   m_StrPath = null;
            }
            if (bRefresh)
            {   Refresh();
            }
            return true;
        }
        // 用于检查文件和文件夹的名称是否符合规范。
        public static bool CheckName(ref string StrName, bool bFolder)
        {   StrName = StrName.Trim();
            if (string.IsNullOrEmpty(StrName))
            {   MessageBox.Show(string.Format("{0} 名称不能为空。              ", (bFolder ? "文件夹   " : "文件  ")));
                return false;
            }
            // Rejects names that contain any of the nine characters in this set; the message then
            // lists each of them after a space.
            if (StrName.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0)
            {   string StrInfo = string.Format("  {0} 名称不能包含任何下列字符:                                         ", (bFolder ? "文件夹   " : "文件  "));
                for (int i = 0; i < "\\/:*?\"<>|".Length; ++i)
                {   StrInfo += " " + "\\/:*?\"<>|"[i];
                }
                MessageBox.Show(StrInfo);
                return false;
            }
            return true;
        }
        // 标识文件或文件夹是否被选定。
        public void TrackSelectedFiles(ZenteTroDataItem_FILE TrackItem, bool bIsSelected)
        {   if ((TrackItem == null) || (TrackItem.IsSelected == bIsSelected))
            {   return;
            }
            // Nothing happens for a null item or when the state does not change, so repeated calls
            // cannot count a file twice. Folders are flagged but leave the counters and
            // FileSysInfo untouched.
            TrackItem.IsSelected = bIsSelected;
            if (TrackItem.IsFolder == false)
            {   if (bIsSelected)
                {   ++m_iSelectedFiles_COUNT;
                    m_iSelectedFiles_SIZE += TrackItem.Size;
                }
                else
                {   --m_iSelectedFiles_COUNT;
                    m_iSelectedFiles_SIZE -= TrackItem.Size;
                }
                NotifyPropertyChanged("FileSysInfo");
            }
        }
        // 取消或全选文件列表。
        public void ToggleSelectAllFiles()
        {   if (m_iSelectedFiles_COUNT > 0)
            {   m_iSelectedFiles_SIZE = 0;
                m_iSelectedFiles_COUNT = 0;
                for (int i = 0; i < Files.Count; ++i)
                {   Files[i].IsSelected = false;
                }
            }
            else
            {   m_iSelectedFiles_SIZE = 0;
                m_iSelectedFiles_COUNT = Files.Count;
                for (int i = 0; i < m_iSelectedFiles_COUNT; ++i)
                {   Files[i].IsSelected = true;
                    m_iSelectedFiles_SIZE += Files[i].Size;
                }
            }
            NotifyPropertyChanged("FileSysInfo");
        }
        // 获取路径的显示表达，以 » 分隔各级目录。
        public static string GetPathDisplayText(string StrSrcPath)
        {   string StrText = DefaultValues.DisplayText_RootPath;
            if (!string.IsNullOrEmpty(StrSrcPath))
            {   string StrTokenSplitter = string.Format(" {0} ", DefaultValues.DisplayText_PathSeparatorChar);
                string[] StrPathElemList = StrSrcPath.Split(Path.DirectorySeparatorChar);
                if (StrPathElemList != null)
                {   for (int i = 0; i < StrPathElemList.Count<string>(); ++i)
                    {   StrText += StrTokenSplitter + StrPathElemList[i];
                    }
                }
            }
            return StrText;
        }
        // 抛出 OnContentLoaded 事件。
        protected void NotifyContentLoaded()
        {   if (OnContentLoaded != null)
            {   OnContentLoaded(this, null);
            }
        }
        // 抛出 OnFolderContentReady 事件。
        // 在获取远程服务数据时用到，传回目录的摘要数据。
        protected void NotifyFolderContentReady(string StrPath = null, List<ZenteTroDataItem_FILE> LIST_files = null, List<ZenteTroDataItem_FILE> LIST_subfolders = null)
        {   if (OnFolderContentReady != null)
            {   OnFolderContentReady(this, new FolderContentReadyEventArgs(StrPath, LIST_files, LIST_subfolders));
            }
        }
        // 通知文件处理开始。
        protected void NotifyFileTaskStarted()
        {   if (OnFileTaskStarted != null)
            {   OnFileTaskStarted(this, null);
            }
        }
        // 通知文件处理成功或者失败。
        protected void NotifyFileTaskCompleted(bool bSuccess, ZenteTroDataItem_FILE SourceFileItem = null, string StrMsg = null)
        {   if (OnFileTaskCompleted != null)
            {   OnFileTaskCompleted(this, new FileTaskCompletedEventArgs(bSuccess, SourceFileItem, StrMsg));
            }
        }

        // 状态标志值。
        private enum EnumStateFlag : byte {
            /// <summary>
            /// Each flag is a separate bit so the two can be combined, and the byte base type lets
            /// SaveStates store the whole set as one byte.
            /// </summary>
            None = 0,
            RefreshContent = 0x01,          // 是否在后续进行刷新。
            StartWithSubfolderList = 0x02,  // 是否以子目录列表的方式开始。
        };
        /// <summary>
        /// Holds the flags as a bit set: SetStateFlag ORs a bit in or masks it out, and
        /// IsStateFlagSet tests it with AND.
        /// </summary>
        private EnumStateFlag m_enStateFlags = EnumStateFlag.None;
        // 设置状态标志值。
        private void SetStateFlag(EnumStateFlag enState, bool bSet)
        {   if (bSet)
            {   m_enStateFlags |= enState;
            }
            else
            {   m_enStateFlags &= ~enState;
            }
        }
        // 判断是否已激活指定的状态标志值。
        private bool IsStateFlagSet(EnumStateFlag enState)
        {   if ((m_enStateFlags & enState) != 0)
            {   return true;
            }
            return false;
        }
        // 状态开关： RefreshContent
        public bool IsFlagSet_RefreshContent() { return IsStateFlagSet(EnumStateFlag.RefreshContent); }
        public void SetFlag_RefreshContent(bool bSet = true) { SetStateFlag(EnumStateFlag.RefreshContent, bSet); }
        // 状态开关： StartWithSubfolderList
        public bool IsFlagSet_StartWithSubfolderList() { return IsStateFlagSet(EnumStateFlag.StartWithSubfolderList); }
        public void SetFlag_StartWithSubfolderList(bool bSet) { SetStateFlag(EnumStateFlag.StartWithSubfolderList, bSet); }

        // 磁盘剩余空间；保存标记上次访问文件的编号
        protected long m_iDiskFreeSize = -1;
        private int m_iMarkedFileIndex = -1;
        public void ClearMarkedFileIndex() { m_iMarkedFileIndex = -1; }
        public void SetMarkedFileIndex(int iIndex) { m_iMarkedFileIndex = iIndex; }
        public int PopMarkedFileIndex()
        {   int iIndex = m_iMarkedFileIndex;
            m_iMarkedFileIndex = -1;
            return iIndex;
        }

        // 保存状态数据。
        public void SaveStates(BinaryWriter SaveTo)
        {   SaveTo.Write((m_StrPath ?? string.Empty));          // m_StrPath.
            SaveTo.Write((byte)m_enStateFlags);                 // m_enStateFlags.
            // Each list is written as an Int32 count followed by that many item records, so the
            // reader knows how many to read back.
            SaveTo.Write(Files.Count);                          // "Files: list" - count.
            for (int i = 0; i < Files.Count; ++i)
            {   Files[i].SaveStates(SaveTo);
            }
            SaveTo.Write(Subfolders.Count);                     // "Subfolders: list" - count.
            for (int i = 0; i < Subfolders.Count; ++i)
            {   Subfolders[i].SaveStates(SaveTo);
            }
            SaveTo.Write(m_iSelectedFiles_SIZE);                // m_iSelectedFiles_SIZE
            SaveTo.Write(m_iSelectedFiles_COUNT);               // m_iSelectedFiles_COUNT
            SaveTo.Write(m_iMarkedFileIndex);                   // m_iMarkedFileIndex
        }
        // 重新从状态数据加载。
        public void LoadStates(BinaryReader LoadFrom)
        {   m_StrPath = LoadFrom.ReadString();                  // m_StrPath.
            m_enStateFlags = (EnumStateFlag)LoadFrom.ReadByte();// m_enStateFlags.
            Files.Clear();
            for (int i = LoadFrom.ReadInt32(); i > 0; --i)      // "Files: list" - count.
            {   Files.Add(ZenteTroDataItem_FILE.CreateFromSavedStates(LoadFrom));
            }
            Subfolders.Clear();
            for (int i = LoadFrom.ReadInt32(); i > 0; --i)      // "Subfolders: list" - count.
            {   Subfolders.Add(ZenteTroDataItem_FILE.CreateFromSavedStates(LoadFrom));
            }
            m_iSelectedFiles_SIZE = LoadFrom.ReadInt64();       // m_iSelectedFiles_SIZE
            m_iSelectedFiles_COUNT = LoadFrom.ReadInt32();      // m_iSelectedFiles_COUNT
            m_iMarkedFileIndex = LoadFrom.ReadInt32();          // m_iMarkedFileIndex
            // Restored data is treated as already loaded without calling Refresh.
            m_bIsLoaded = true;
        }

        #region 属性访问器。
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string StrPropertyName)
        {   PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(StrPropertyName));
            }
        }
        #endregion
    }
}
