/*
 * Browses and manages the files of the local data area in isolated storage, with m_StrPath holding
 * the current folder relative to DefaultValues.DataRootPath. Listing, folder creation and deletion
 * run synchronously on the caller's thread and report through the base class notifications. Copy,
 * move and rename are handed to a nested FileTaskHandler running on its own thread. That thread
 * writes progress into a shared struct, which the UI polls through FileTaskHandler_GetStatus, and
 * it posts its start and completion notices back through the page dispatcher. While a task runs,
 * m_FileTaskHandler holds it and the app is asked to keep running under the locked screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using Microsoft.Phone.Controls;

namespace VelroZa
{
    public class ZenteTroData_LocalFolder : ZenteTroData_FolderBase
    {
        /// <summary>
        /// Carries one copy, move or rename job to a worker thread. The UI thread configures it
        /// through Start, ThreadProc runs the job, and every notification to the folder is posted
        /// through the page's dispatcher instead of being raised on the worker.
        /// </summary>
        class FileTaskHandler
        {
            /// <summary>
            /// Written by the worker thread during a transfer and read from the UI thread through
            /// the properties below.
            /// </summary>
            struct PROGRESS
            {
                public long TransferredSize;
                public long TotalSize;
                public string Caption;
            }
            public enum EnumFileTask
            {
                none = 0,
                copy,
                move,
                rename
            }
            EnumFileTask m_enFileTask = EnumFileTask.none;
            ZenteTroData_LocalFolder m_SourceFolder;
            ZenteTroDataItem_FILE m_SourceFileItem;
            string m_StrDestPath;

            PhoneApplicationPage m_UIPage;
            PROGRESS m_PROGRESS;

            public int Progress
            {
                // Gives the percent of the current file copied, so 1024 of 4096 bytes gives 25. A
                // zero TotalSize yields 0 instead of dividing by zero, and multiplying before
                // dividing keeps the integer result precise.
                get { return m_PROGRESS.TotalSize > 0 ? (int)(m_PROGRESS.TransferredSize * 100 / m_PROGRESS.TotalSize) : 0; }
            }
            public string ProgressCaption
            {
                get { return m_PROGRESS.Caption; }
            }
            public string ProgressType
            {
                // Reports the task kind as its enum name, such as copy.
                get { return m_enFileTask.ToString(); }
            }

            public FileTaskHandler(ZenteTroData_LocalFolder SourceFolder, ZenteTroDataItem_FILE SourceFileItem)
            {
                m_SourceFolder = SourceFolder;
                m_SourceFileItem = SourceFileItem;
            }

            /// <summary>
            /// Callers pass a destination folder already combined with the data root, and each file
            /// keeps its own name inside it.
            /// </summary>
            public void SetFileTask_COPY(string StrDestPath, bool bMove = false)
            {
                m_enFileTask = bMove ? EnumFileTask.move : EnumFileTask.copy;
                m_StrDestPath = StrDestPath;
            }
            /// <summary>
            /// For a rename, m_StrDestPath holds only the new file name, not a path.
            /// </summary>
            public void SetFileTask_RENAME(string StrNewName)
            {
                m_enFileTask = EnumFileTask.rename;
                m_StrDestPath = StrNewName;
            }
            /// <summary>
            /// Entry point of the worker thread; UIPage must be a PhoneApplicationPage, whose
            /// dispatcher receives all callbacks. bSuccess is set only when a task case finishes
            /// without throwing, so an unset task kind reports the generic failure message.
            /// </summary>
            public void ThreadProc(object UIPage)
            {
                string StrMsg = string.Empty;
                bool bSuccess = false;
                m_UIPage = (PhoneApplicationPage)UIPage;
                try
                {
                    using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        switch (m_enFileTask)
                        {
                            case EnumFileTask.copy: DoFileCopy(FileSys); bSuccess = true; break;
                            case EnumFileTask.move: DoFileCopy(FileSys, true); bSuccess = true; break;
                            case EnumFileTask.rename: DoFileRename(FileSys); bSuccess = true; break;
                        }
                    }
                }
                catch (Exception e)
                {
                    StrMsg = e.Message;
                }
                if (!bSuccess && string.IsNullOrEmpty(StrMsg))
                {
                    StrMsg = @"Operation failed.";
                }
                // Runs on the UI thread. Clearing m_FileTaskHandler first makes
                // FileTaskHandler_GetStatus stop reporting progress. Free space is then refreshed
                // before listeners hear the result, and the locked-screen request made by
                // DoFileTaskFromThread is released.
                m_UIPage.Dispatcher.BeginInvoke(delegate()
                {
                    m_SourceFolder.m_FileTaskHandler = null;
                    m_SourceFolder.UpdateFileSysInfo();
                    m_SourceFolder.NotifyFileTaskCompleted(bSuccess, m_SourceFileItem, StrMsg);
                    App.RunUnderLockedScreen(false);
                });
            }

            /// <summary>
            /// Resets the counters for the next file and posts a start notice to the UI. In a batch
            /// this runs once per selected file, so listeners receive one start notice per file.
            /// </summary>
            void InitProgress(string StrCaption = null, long iFileSize = 0L)
            {
                m_PROGRESS.Caption = StrCaption;
                m_PROGRESS.TransferredSize = 0L;
                m_PROGRESS.TotalSize = iFileSize;
                m_UIPage.Dispatcher.BeginInvoke(delegate()
                {
                    m_SourceFolder.NotifyFileTaskStarted();
                });
            }
            /// <summary>
            /// Copies in 4096-byte chunks, adding each chunk to TransferredSize so Progress
            /// advances during the copy. FileMode.Create replaces an existing destination file.
            /// </summary>
            void RawFileCopy(string StrPath_SRC, string StrPath_DEST, IsolatedStorageFile FileSys)
            {
                int iLength;
                byte[] arrBuff = new byte[4096];
                using (IsolatedStorageFileStream SrcStream = FileSys.OpenFile(StrPath_SRC, FileMode.Open),
                    DestStream = FileSys.OpenFile(StrPath_DEST, FileMode.Create))
                {
                    m_PROGRESS.TransferredSize = 0L;
                    while ((iLength = SrcStream.Read(arrBuff, 0, arrBuff.Length)) > 0)
                    {
                        DestStream.Write(arrBuff, 0, iLength);
                        m_PROGRESS.TransferredSize += iLength;
                    }
                    SrcStream.Close();
                    DestStream.Close();
                }
            }
            /// <summary>
            /// A move is a copy followed by a delete, so a copy that throws leaves the source file
            /// in place.
            /// </summary>
            void RawFileMove(string StrPath_SRC, string StrPath_DEST, IsolatedStorageFile FileSys)
            {
                RawFileCopy(StrPath_SRC, StrPath_DEST, FileSys);
                FileSys.DeleteFile(StrPath_SRC);
            }
            /// <summary>
            /// With a null item, every selected entry in the folder's Files list is processed in
            /// order, and that list is read from the worker thread; otherwise only the given file
            /// is handled. An exception stops the batch, and files already handled stay copied or
            /// moved.
            /// </summary>
            void DoFileCopy(IsolatedStorageFile FileSys, bool bMove = false)
            {
                string StrPath_SRC;
                string StrAbsPath_SRC = m_SourceFolder.GetAbsLocalPath(null);

                if (m_SourceFileItem == null)
                {
                    for (int idx = 0; idx < m_SourceFolder.Files.Count; idx++)
                    {
                        if (m_SourceFolder.Files[idx].IsSelected)
                        {
                            InitProgress(m_SourceFolder.Files[idx].DisplayName, m_SourceFolder.Files[idx].Size);
                            StrPath_SRC = Path.Combine(StrAbsPath_SRC, m_SourceFolder.Files[idx].Name);
                            RawFileCopy(StrPath_SRC, Path.Combine(m_StrDestPath, m_SourceFolder.Files[idx].Name), FileSys);
                            if (bMove)
                            {
                                FileSys.DeleteFile(StrPath_SRC);
                            }
                        }
                    }
                }
                else
                {
                    // Folders are refused; only single files can be copied or moved here.
                    if (m_SourceFileItem.IsFolder)
                    {
                        throw new Exception(bMove ? @"Move operation failed." : @"Copy operation failed.");
                    }
                    InitProgress(m_SourceFileItem.DisplayName, m_SourceFileItem.Size);
                    StrPath_SRC = Path.Combine(StrAbsPath_SRC, m_SourceFileItem.Name);
                    RawFileCopy(StrPath_SRC, Path.Combine(m_StrDestPath, m_SourceFileItem.Name), FileSys);
                    if (bMove)
                    {
                        FileSys.DeleteFile(StrPath_SRC);
                    }
                }
            }
            /// <summary>
            /// Renames within the current folder by copying to the new name and deleting the
            /// original, so progress is shown as it is for a copy.
            /// </summary>
            void DoFileRename(IsolatedStorageFile FileSys)
            {
                string StrAbsPath_SRC = AppUtil.CombinePath(DefaultValues.DataRootPath, m_SourceFolder.m_StrPath);
                InitProgress(m_StrDestPath, m_SourceFileItem.Size);
                RawFileMove(Path.Combine(StrAbsPath_SRC, m_SourceFileItem.Name), Path.Combine(StrAbsPath_SRC, m_StrDestPath), FileSys);
                // The item's Name is changed on the UI thread, and only after the move has
                // succeeded.
                m_UIPage.Dispatcher.BeginInvoke(delegate()
                {
                    m_SourceFileItem.Name = m_StrDestPath;
                });
            }

            /// <summary>
            /// Configures a handler and starts its thread, passing the current app page so
            /// ThreadProc can reach its dispatcher. Returns null without starting a thread for
            /// EnumFileTask.none.
            /// </summary>
            public static FileTaskHandler Start(EnumFileTask enFileTask, ZenteTroData_LocalFolder SourceFolder, ZenteTroDataItem_FILE SourceFileItem, string StrDestPath)
            {
                FileTaskHandler TaskHandler = new FileTaskHandler(SourceFolder, SourceFileItem);
                bool bStartThread = false;
                switch (enFileTask)
                {
                    case FileTaskHandler.EnumFileTask.copy: bStartThread = true; TaskHandler.SetFileTask_COPY(StrDestPath); break;
                    case FileTaskHandler.EnumFileTask.move: bStartThread = true; TaskHandler.SetFileTask_COPY(StrDestPath, true); break;
                    case FileTaskHandler.EnumFileTask.rename: bStartThread = true; TaskHandler.SetFileTask_RENAME(StrDestPath); break;
                }
                if (bStartThread)
                {
                    Thread thr = new Thread(new ParameterizedThreadStart(TaskHandler.ThreadProc));
                    thr.Start(AppUtil.GetCurrentAppPage());
                    return TaskHandler;
                }
                return null;
            }
        };

        /// <summary>
        /// Non-null from a task's start until its completion callback runs on the UI thread;
        /// FileTaskHandler_GetStatus reads progress from it.
        /// </summary>
        FileTaskHandler m_FileTaskHandler;

        public ZenteTroData_LocalFolder()
            : base()
        {
            // Creates the data root on first use. A failure is shown to the user, and construction
            // continues.
            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!FileSys.DirectoryExists(DefaultValues.DataRootPath))
                    {
                        FileSys.CreateDirectory(DefaultValues.DataRootPath);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            UpdateFileSysInfo();
        }

        /// <summary>
        /// Caches the isolated storage free space, or -1 when it cannot be read, and raises
        /// FileSysInfo so that listeners can refresh.
        /// </summary>
        public void UpdateFileSysInfo()
        {
            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    m_iDiskFreeSize = FileSys.AvailableFreeSpace;
                }
            }
            catch
            {
                m_iDiskFreeSize = -1L;
            }
            NotifyPropertyChanged(@"FileSysInfo");
        }

        /// <summary>
        /// Joins the data root, the current folder and an optional relative path.
        /// </summary>
        public string GetAbsLocalPath(string StrRelPath = null)
        {
            return AppUtil.CombinePath(AppUtil.CombinePath(DefaultValues.DataRootPath, m_StrPath), StrRelPath);
        }

        /// <summary>
        /// Reloads Files and Subfolders for the current folder. The content is cleared and flagged
        /// as loaded first, so a failure still leaves an empty, loaded folder, and
        /// NotifyContentLoaded always fires.
        /// </summary>
        public override void Refresh()
        {
            EmptyContent();
            m_bIsLoaded = true;
            SetFlag_RefreshContent(false);

            try
            {
                string[] arrNames;
                string StrPath = DefaultValues.DataRootPath;
                int iCount;
                if (!string.IsNullOrEmpty(m_StrPath))
                {
                    StrPath = Path.Combine(DefaultValues.DataRootPath, m_StrPath);
                }

                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Files come first, sorted by name, and each is opened only to read its
                    // length.
                    arrNames = FileSys.GetFileNames(Path.Combine(StrPath, @"*.*"));
                    if (arrNames != null)
                    {
                        if ((iCount = arrNames.Count()) > 0)
                        {
                            Array.Sort(arrNames);
                            for (int idx = 0; idx < iCount; idx++)
                            {
                                try
                                {
                                    long FileSize;
                                    using (IsolatedStorageFileStream FileStream = FileSys.OpenFile(Path.Combine(StrPath, arrNames[idx]), FileMode.Open))
                                    {
                                        FileSize = FileStream.Length;
                                        FileStream.Close();
                                    }
                                    Files.Add(new ZenteTroDataItem_FILE()
                                    {
                                        Name = arrNames[idx],
                                        Size = FileSize,
                                        StateFlags = ZenteTroDataItem_FILE.EnumStateFlags.normal
                                    });
                                }
                                catch (Exception e)
                                {
                                    // A file that cannot be opened is reported with its own name
                                    // as the caption and skipped; the remaining files are still
                                    // listed.
                                    if (!string.IsNullOrEmpty(e.Message))
                                    {
                                        MessageBox.Show(e.Message, arrNames[idx], MessageBoxButton.OK);
                                    }
                                }
                            }
                        }
                    }
                    arrNames = FileSys.GetDirectoryNames(Path.Combine(StrPath, @"*.*"));
                    if (arrNames != null)
                    {
                        if ((iCount = arrNames.Count()) > 0)
                        {
                            Array.Sort(arrNames);
                            for (int idx = 0; idx < iCount; idx++)
                            {
                                Subfolders.Add(new ZenteTroDataItem_FILE()
                                {
                                    Name = arrNames[idx],
                                    StateFlags = ZenteTroDataItem_FILE.EnumStateFlags.folder
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!string.IsNullOrEmpty(e.Message))
                {
                    MessageBox.Show(e.Message);
                }
            }
            NotifyContentLoaded();
        }

        /// <summary>
        /// The name is resolved against the current folder, so current folder A and name B give
        /// A\B. m_StrPath changes only when that folder exists under the data root, and bRefresh
        /// false lets the caller move without reloading. An exception with a message is shown and
        /// returns false. An empty name, a missing folder or an exception without a message falls
        /// through to the generic notice.
        /// </summary>
        public override bool GotoSubfolder(string StrSubfolderName, bool bRefresh = true)
        {
            string StrNewPath = StrSubfolderName.Trim();
            if (!string.IsNullOrEmpty(StrNewPath))
            {
                if (!string.IsNullOrEmpty(m_StrPath))
                {
                    StrNewPath = Path.Combine(m_StrPath, StrNewPath);
                }
                try
                {
                    using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (FileSys.DirectoryExists(Path.Combine(DefaultValues.DataRootPath, StrNewPath)))
                        {
                            m_StrPath = StrNewPath;
                            if (bRefresh)
                            {
                                Refresh();
                            }
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!string.IsNullOrEmpty(e.Message))
                    {
                        MessageBox.Show(e.Message);
                        return false;
                    }
                }
            }
            MessageBox.Show(@"Folder does not exist or cannot be accessed.");
            return false;
        }

        /// <summary>
        /// A null path means the current folder, while an empty path means the data root. Returns
        /// null when listing fails.
        /// </summary>
        public override string[] GetSubfolderList(string StrPath = null)
        {
            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (StrPath == null)
                    {
                        StrPath = m_StrPath;
                    }
                    if (string.IsNullOrEmpty(StrPath))
                    {
                        return FileSys.GetDirectoryNames(Path.Combine(DefaultValues.DataRootPath, @"*.*"));
                    }
                    else
                    {
                        return FileSys.GetDirectoryNames(Path.Combine(Path.Combine(DefaultValues.DataRootPath, StrPath), @"*.*"));
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Lists the folders beside the current one, itself included, by listing its parent. For
        /// m_StrPath A\B the parent A is listed. For a single-level path such as A, the separator
        /// index is -1, so the data root is listed. At the root the list stays empty. Each call
        /// adds the callback to OnFolderContentReady before notifying. The folders go in the third
        /// argument with null for files, and an error yields whatever was gathered.
        /// </summary>
        public override void GetSiblingFolderList(FolderContentReadyEventHandler OnFolderContentReady)
        {
            // no files but folders
            List<ZenteTroDataItem_FILE> FileList = new List<ZenteTroDataItem_FILE>();
            this.OnFolderContentReady += OnFolderContentReady;

            try
            {
                if (!string.IsNullOrEmpty(m_StrPath))
                {
                    using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        string[] Names;
                        int iCount;
                        int idx;
                        int iDirSepIdx = m_StrPath.LastIndexOf(Path.DirectorySeparatorChar);
                        if (iDirSepIdx > 0)
                        {
                            Names = FileSys.GetDirectoryNames(Path.Combine(Path.Combine(DefaultValues.DataRootPath, m_StrPath.Substring(0, iDirSepIdx)), @"*.*"));
                        }
                        else
                        {
                            Names = FileSys.GetDirectoryNames(Path.Combine(DefaultValues.DataRootPath, @"*.*"));
                        }
                        if (Names != null)
                        {
                            if ((iCount = Names.Count()) > 0)
                            {
                                Array.Sort(Names);
                                for (idx = 0; idx < iCount; idx++)
                                {
                                    FileList.Add(new ZenteTroDataItem_FILE()
                                    {
                                        Name = Names[idx],
                                        StateFlags = ZenteTroDataItem_FILE.EnumStateFlags.folder
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            NotifyFolderContentReady(m_StrPath, null, FileList);
        }

        /// <summary>
        /// Lists a folder given relative to the data root without touching m_StrPath, Files or
        /// Subfolders; a null or empty path means the root. Unreadable files are skipped silently,
        /// and any other error yields the lists built so far.
        /// </summary>
        public override void GetFolderContent(string StrPath, FolderContentReadyEventHandler OnFolderContentReady)
        {
            // With both files and folders
            string[] Names;
            List<ZenteTroDataItem_FILE> FileList = new List<ZenteTroDataItem_FILE>();
            List<ZenteTroDataItem_FILE> SubfolderList = new List<ZenteTroDataItem_FILE>();
            this.OnFolderContentReady += OnFolderContentReady;

            try
            {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // This local shadows System.IO.Path, which is why the class is fully qualified
                    // below.
                    string Path;
                    if (string.IsNullOrEmpty(StrPath))
                    {
                        Path = DefaultValues.DataRootPath;
                    }
                    else
                    {
                        Path = System.IO.Path.Combine(DefaultValues.DataRootPath, StrPath);
                    }
                    int iCount;
                    int idx;

                    Names = FileSys.GetFileNames(System.IO.Path.Combine(Path, @"*.*"));
                    if (Names != null)
                    {
                        if ((iCount = Names.Count()) > 0)
                        {
                            Array.Sort(Names);
                            for (idx = 0; idx < iCount; idx++)
                            {
                                try
                                {
                                    long FileSize;
                                    IsolatedStorageFileStream FileStream = FileSys.OpenFile(System.IO.Path.Combine(Path, Names[idx]), FileMode.Open);
                                    FileSize = FileStream.Length;
                                    FileStream.Close();
                                    FileList.Add(new ZenteTroDataItem_FILE()
                                    {
                                        Name = Names[idx],
                                        Size = FileSize,
                                        StateFlags = ZenteTroDataItem_FILE.EnumStateFlags.normal
                                    });
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    Names = FileSys.GetDirectoryNames(System.IO.Path.Combine(Path, @"*.*"));
                    if (Names != null)
                    {
                        if ((iCount = Names.Count()) > 0)
                        {
                            Array.Sort(Names);
                            for (idx = 0; idx < iCount; idx++)
                            {
                                SubfolderList.Add(new ZenteTroDataItem_FILE()
                                {
                                    Name = Names[idx],
                                    StateFlags = ZenteTroDataItem_FILE.EnumStateFlags.folder
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            NotifyFolderContentReady(StrPath, FileList, SubfolderList);
        }

        /// <summary>
        /// StrPath is relative to the data root, not the current folder. An existing folder counts
        /// as success, and so does a name that is empty after trimming, which creates nothing. A
        /// null path fails at Trim and is reported through the catch. Completion is notified
        /// synchronously.
        /// </summary>
        public override void CreateFolder(string StrPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            this.OnFileTaskCompleted += OnFileTaskCompleted;
            string StrErrorMsg = null;
            bool bSuccess = false;

            try
            {
                StrPath = StrPath.Trim();
                if (!string.IsNullOrEmpty(StrPath))
                {
                    using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        string StrAbsPath = Path.Combine(DefaultValues.DataRootPath, StrPath);
                        if (!FileSys.DirectoryExists(StrAbsPath))
                        {
                            FileSys.CreateDirectory(StrAbsPath);
                        }
                    }
                }
                bSuccess = true;
            }
            catch (Exception e)
            {
                StrErrorMsg = e.Message;
                if (string.IsNullOrEmpty(StrErrorMsg))
                {
                    StrErrorMsg = _CONST_StrErrorMsg_CreateFolderFailed;
                }
            }
            NotifyFileTaskCompleted(bSuccess, null, StrErrorMsg);
        }

        /// <summary>
        /// Recursively empties and removes a folder: files first, then each subfolder, then the
        /// folder itself, since isolated storage only deletes empty directories. A missing folder
        /// returns quietly.
        /// </summary>
        void DeleteFolder(string StrPath, IsolatedStorageFile FileSys)
        {
            if (!FileSys.DirectoryExists(StrPath))
            {
                return;
            }
            string[] arrName;
            int idx;
            arrName = FileSys.GetFileNames(Path.Combine(StrPath, @"*.*"));
            for (idx = arrName.Count() - 1; idx >= 0; idx--)
            {
                FileSys.DeleteFile(Path.Combine(StrPath, arrName[idx]));
            }
            arrName = FileSys.GetDirectoryNames(Path.Combine(StrPath, @"*.*"));
            for (idx = arrName.Count() - 1; idx >= 0; idx--)
            {
                DeleteFolder(Path.Combine(StrPath, arrName[idx]), FileSys);
            }
            FileSys.DeleteDirectory(StrPath);
        }

        /// <summary>
        /// A null item deletes every selected entry in Files, which holds only files, while a
        /// folder item is removed with its whole tree. Deletions made before an exception stay
        /// done. Free space is refreshed before listeners are told the result.
        /// </summary>
        public override void Delete(ZenteTroDataItem_FILE SourceFileItem, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            this.OnFileTaskCompleted += OnFileTaskCompleted;
            string StrErrorMsg = null;
            bool bSuccess = false;

            try
            {
                string StrAbsPath = AppUtil.CombinePath(DefaultValues.DataRootPath, m_StrPath);
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (SourceFileItem == null)
                    {
                        for (int idx = 0; idx < Files.Count; idx++)
                        {
                            if (Files[idx].IsSelected)
                            {
                                FileSys.DeleteFile(Path.Combine(StrAbsPath, Files[idx].Name));
                            }
                        }
                    }
                    else if (SourceFileItem.IsFolder)
                    {
                        DeleteFolder(Path.Combine(StrAbsPath, SourceFileItem.Name), FileSys);
                    }
                    else
                    {
                        FileSys.DeleteFile(Path.Combine(StrAbsPath, SourceFileItem.Name));
                    }
                }
                bSuccess = true;
            }
            catch (Exception e)
            {
                StrErrorMsg = e.Message;
                if (string.IsNullOrEmpty(StrErrorMsg))
                {
                    StrErrorMsg = @"删除失败                    ";
                }
                bSuccess = false;
            }
            UpdateFileSysInfo();
            NotifyFileTaskCompleted(bSuccess, SourceFileItem, StrErrorMsg);
        }

        /// <summary>
        /// Copying or moving into the source folder is refused because each file keeps its name, so
        /// source and destination would be the same file. The compare ignores case.
        /// </summary>
        bool CheckSrcDestPath(string StrSrcPath, string StrDestPath, out string StrErrorMsg)
        {
            StrErrorMsg = null;
            if (string.Compare(StrSrcPath, StrDestPath, StringComparison.OrdinalIgnoreCase) == 0)
            {
                StrErrorMsg = @"原和目标路径不能相同。                                ";
                return false;
            }
            return true;
        }

        /// <summary>
        /// StrDestPath is relative to the data root. When the paths pass the check, the job goes to
        /// the worker and the method returns without notifying, since ThreadProc reports completion
        /// later. Otherwise the failure is notified at once.
        /// </summary>
        void CopyOrMoveFile(bool bMove, ZenteTroDataItem_FILE SourceFileItem, string StrDestPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            this.OnFileTaskCompleted += OnFileTaskCompleted;
            string StrErrorMsg = null;
            bool bSuccess = false;

            try
            {
                string StrAbsPath_Src = AppUtil.CombinePath(DefaultValues.DataRootPath, m_StrPath);
                string StrAbsPath_Dest = AppUtil.CombinePath(DefaultValues.DataRootPath, StrDestPath);
                if (CheckSrcDestPath(StrAbsPath_Src, StrAbsPath_Dest, out StrErrorMsg))
                {
                    if (bMove)
                    {
                        DoFileTaskFromThread(FileTaskHandler.EnumFileTask.move, SourceFileItem, StrAbsPath_Dest);
                    }
                    else
                    {
                        DoFileTaskFromThread(FileTaskHandler.EnumFileTask.copy, SourceFileItem, StrAbsPath_Dest);
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                StrErrorMsg = e.Message;
                if (string.IsNullOrEmpty(StrErrorMsg))
                {
                    StrErrorMsg = bMove ? @"Move operation failed." : @"Copy operation failed.";
                }
                bSuccess = false;
            }
            NotifyFileTaskCompleted(bSuccess, SourceFileItem, StrErrorMsg);
        }

        public override void CopyFile(ZenteTroDataItem_FILE SourceFileItem, string StrDestPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            CopyOrMoveFile(false, SourceFileItem, StrDestPath, OnFileTaskCompleted);
        }

        public override void MoveFile(ZenteTroDataItem_FILE SourceFileItem, string StrDestPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            CopyOrMoveFile(true, SourceFileItem, StrDestPath, OnFileTaskCompleted);
        }

        /// <summary>
        /// Only files can be renamed. A new name that matches the current one ignoring case, or
        /// that names an existing file in the current folder, is refused with a message. A null
        /// item or empty name reports failure with no message. An accepted rename returns at once
        /// and completes on the worker thread.
        /// </summary>
        public override void RenameFile(ZenteTroDataItem_FILE SourceFileItem, string StrNewName, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            this.OnFileTaskCompleted += OnFileTaskCompleted;
            string StrErrorMsg = null;
            bool bSuccess = false;
            try
            {
                string StrSrcAbsPath = AppUtil.CombinePath(DefaultValues.DataRootPath, m_StrPath);
                if (SourceFileItem != null && !string.IsNullOrEmpty(StrNewName))
                {
                    if (SourceFileItem.IsFolder)
                    {
                        StrErrorMsg = _CONST_StrErrorMsg_RenameFailed;
                    }
                    else
                    {
                        if (string.Compare(StrNewName, SourceFileItem.Name, StringComparison.OrdinalIgnoreCase) != 0
                            && !IsolatedStorageFile.GetUserStoreForApplication().FileExists(Path.Combine(StrSrcAbsPath, StrNewName)))
                        {
                            DoFileTaskFromThread(FileTaskHandler.EnumFileTask.rename, SourceFileItem, StrNewName);
                            return;
                        }
                        StrErrorMsg = @"文件名已存在，不能重复。                     ";
                    }
                }
            }
            catch (Exception e)
            {
                StrErrorMsg = e.Message;
                if (string.IsNullOrEmpty(StrErrorMsg))
                {
                    StrErrorMsg = _CONST_StrErrorMsg_RenameFailed;
                }
                bSuccess = false;
            }
            NotifyFileTaskCompleted(bSuccess, SourceFileItem, StrErrorMsg);
        }

        /// <summary>
        /// Keeps the handler for status polling and asks the app to keep running under the locked
        /// screen while it works; ThreadProc's completion callback releases that request. Returns
        /// false only when no thread was started.
        /// </summary>
        bool DoFileTaskFromThread(FileTaskHandler.EnumFileTask enFileTask, ZenteTroDataItem_FILE SourceFileItem, string StrDestPath)
        {
            m_FileTaskHandler = FileTaskHandler.Start(enFileTask, this, SourceFileItem, StrDestPath);
            if (m_FileTaskHandler == null)
            {
                return false;
            }
            App.RunUnderLockedScreen(true);
            return true;
        }

        /// <summary>
        /// Polled by the UI for progress. It returns false with empty outputs once no task is
        /// running.
        /// </summary>
        public override bool FileTaskHandler_GetStatus(out int iProgress, out string StrProgressCaption, out string StrProgressType)
        {
            if (m_FileTaskHandler != null)
            {
                iProgress = m_FileTaskHandler.Progress;
                StrProgressCaption = m_FileTaskHandler.ProgressCaption;
                StrProgressType = m_FileTaskHandler.ProgressType;
                return true;
            }
            iProgress = 0;
            StrProgressCaption = null;
            StrProgressType = null;
            return false;
        }
    }
}
