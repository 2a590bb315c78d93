/*
 * Static helpers over the application's isolated storage and the phone UI: block-wise file copy,
 * copy-then-delete move, bulk and temp-folder deletion, whole-file text save and load,
 * null-tolerant path joining, string parsing with defaults, hex formatting of bytes, lookup of the
 * current page and its application bar, and readable size text. The temp-file helpers work under
 * the DefaultValues.TempRootPath folder, which OpenTempFileStream creates on first use. Methods
 * that take an IsolatedStorageFile leave its lifetime to the caller. The others open and dispose
 * the user store themselves.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace VelroZa
{
    // 一些拷贝、删除文件的辅助工具。
    public static class AppUtil
    {
        // 复制文件时每次读写的块大小。
        private const int COPY_BLOCK_SIZE = 1024;

        // 临时目录。
        private const string _tmpFolder_ = DefaultValues.TempRootPath;

        public static void CopyFile(string StrPath_SRC, string StrPath_DEST, IsolatedStorageFile FileSys)
        {   int byte_read;
            // The buffer is reused for every block. Only the byte_read count returned by Read is
            // written, so a short final block is copied without leftover bytes from the previous
            // block.
            byte[] buffer = new byte[COPY_BLOCK_SIZE];
            // FileMode.Create replaces any existing destination. If the source is missing,
            // OpenFile throws before anything is copied, and the exception reaches the caller.
            using (IsolatedStorageFileStream FileStream_SRC = FileSys.OpenFile(StrPath_SRC, FileMode.Open),
                FileStream_DEST = FileSys.OpenFile(StrPath_DEST, FileMode.Create)) {
                // Read returns 0 only at end of stream, which ends the loop. For example, a
                // 2500-byte file is copied as 1024 + 1024 + 452 bytes.
                while ((byte_read = FileStream_SRC.Read(buffer, 0, buffer.Length)) > 0)
                {   FileStream_DEST.Write(buffer, 0, byte_read);
                }
                FileStream_SRC.Close();
                FileStream_DEST.Close();
            }
        }
        public static void MoveFile(string StrPath_SRC, string StrPath_DEST, IsolatedStorageFile FileSys)
        {   CopyFile(StrPath_SRC, StrPath_DEST, FileSys);
            // The source is deleted only after CopyFile returns. If the copy throws, this line is
            // skipped and the source stays where it was.
            FileSys.DeleteFile(StrPath_SRC);
        }

        // 用于直接删除文件。
        public static void DeleteFiles(string[] StrFilePathList)
        {   try {
                // The store is obtained and disposed here, unlike in the helpers that take
                // FileSys. Missing paths are skipped. Any exception ends the loop and is
                // swallowed, so the paths after it in the list are left undeleted.
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication()) {
                    foreach (string StrFilePath in StrFilePathList) {
                        if (FileSys.FileExists(StrFilePath)) {
                            FileSys.DeleteFile(StrFilePath);
                        }
                    }
                }
            } catch {
            }
        }


        // 文件读写操作（文本）：将文本保存到存储区中的文件。
        public static bool SaveTextToFile(string StrFilePath, string StrText, IsolatedStorageFile FileSys)
        {   try {
                // CreateFile replaces any existing file, so the old text is neither kept nor
                // appended to. Any failure is swallowed and shows only as the false return.
                using (IsolatedStorageFileStream FileStream = FileSys.CreateFile(StrFilePath)) {
                    using (StreamWriter SW = new StreamWriter(FileStream)) {
                        SW.Write(StrText);
                        SW.Close();
                    }
                    FileStream.Close();
                }
                return true;
            } catch {
            }
            return false;
        }
        // 文件读写操作（文本）：从存储区中的文件读取文本。
        public static bool LoadTextFromFile(string StrFilePath, out string StrText, IsolatedStorageFile FileSys)
        {   try {
                // An out parameter must be set on every path out of the method, so it is emptied
                // before the existence check can return false.
                StrText = string.Empty;
                if (FileSys.FileExists(StrFilePath) == false) {
                    return false;
                }
                using (IsolatedStorageFileStream FileStream = FileSys.OpenFile(StrFilePath, System.IO.FileMode.Open)) {
                    using (StreamReader SR = new StreamReader(FileStream)) {
                        StrText = SR.ReadToEnd();
                        SR.Close();
                    }
                    FileStream.Close();
                }
                return true;
            } catch {
            }
            // Reached only after an exception, so the caller gets false together with an empty
            // string.
            StrText = string.Empty;
            return false;
        }

        // 路径名称合并
        public static string CombinePath(string StrBase, string StrAppend)
        {   if (string.IsNullOrEmpty(StrBase)) {
                // When either side is empty, the other is returned unchanged. For example, (null,
                // "a.txt") gives "a.txt" and ("Docs", "") gives "Docs". Only two non-empty parts
                // go through Path.Combine.
                return StrAppend;
            }
            if (string.IsNullOrEmpty(StrAppend)) {
                return StrBase;
            }
            return Path.Combine(StrBase, StrAppend);
        }

        // 在临时目录下打开指定的文件。
        public static IsolatedStorageFileStream OpenTempFileStream(string StrFileName, FileMode enMode, IsolatedStorageFile FileSys)
        {   if (FileSys.DirectoryExists(_tmpFolder_) == false) {
                // The folder is created on demand, so the first temp file can be opened even if
                // nothing else has made the folder yet.
                FileSys.CreateDirectory(_tmpFolder_);
            }
            return FileSys.OpenFile(Path.Combine(_tmpFolder_, StrFileName), enMode);
        }
        // 删除临时目录下的指定文件。
        public static void DeleteTempFile(string StrFileName)
        {   try {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication()) {
                    // Errors, including a missing file, are swallowed, so the caller never learns
                    // whether a file was deleted.
                    FileSys.DeleteFile(Path.Combine(_tmpFolder_, StrFileName));
                }
            } catch {
            }
        }

        // 清空临时目录
        public static void EmptyTempFolder()
        {   try {
                using (IsolatedStorageFile FileSys = IsolatedStorageFile.GetUserStoreForApplication()) {
                    if (FileSys.DirectoryExists(_tmpFolder_) == true) {
                        // The wildcard is part of the path passed to GetFileNames, which returns
                        // bare names. Each name is joined with the folder again before deletion.
                        string[] fileList = FileSys.GetFileNames(Path.Combine(_tmpFolder_, "*.*"));
                        if (fileList != null) {
                            // Files are deleted from the last name to the first. An exception at
                            // any file stops the remaining deletions and is swallowed.
                            for (int iIndex = fileList.Count() - 1; iIndex >= 0; --iIndex) {
                                FileSys.DeleteFile(Path.Combine(_tmpFolder_, fileList[iIndex]));
                            }
                        }
                    }
                }
            } catch {
            }
        }

        // 转换数据类型。
        public static bool StringToValue_BOOL(string StrData, bool bDefaultValue)
        {   bool bValue;
	        // Any text that bool.TryParse rejects, including null, yields the caller's default.
	        if (bool.TryParse(StrData, out bValue) == true)
	        {	return bValue;
	        }
	        return bDefaultValue;
        }
        public static int StringToValue_INT(string StrData, int iDefaultValue)
        {   int     iValue;
	        // For example, "42" gives 42, while "4.2", "" or a number beyond the Int32 range gives
	        // iDefaultValue.
	        if (int.TryParse(StrData, out iValue) == true)
	        {	return iValue;
	        }
	        return iDefaultValue;
        }
        public static string ByteArrayToHexString(byte[] BLOB_bytes)
        {   if (BLOB_bytes != null) {
                // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff". An
                // empty array gives an empty string, and null gives null.
                string HashString = "";
                for (int i = 0; i < BLOB_bytes.Length; i++) {
                    HashString += string.Format("{0:x2}", BLOB_bytes[i]);
                }
                return HashString;
            }
            return null;
        }

        // 当前的应用程序对象.
        public static PhoneApplicationPage GetCurrentAppPage()
        {   return (Application.Current.RootVisual as PhoneApplicationFrame).Content as PhoneApplicationPage;
        }
        // 当前应用程序的菜单栏对象.
        public static IApplicationBar GetCurrentAppBar()
        {   PhoneApplicationPage CurrentPage = GetCurrentAppPage();
            // Returns null when there is no current page, so callers must check before using the
            // bar.
            return (CurrentPage != null ? CurrentPage.ApplicationBar : null);
        }

        // 启用或者禁用菜单选项.
        public static void EnableCurrentAppBar(bool bEnable = true)
        {   IApplicationBar theAppbar = GetCurrentAppBar();
            // A page without an application bar is left as it is.
            if (theAppbar == null) {return;}
            theAppbar.IsMenuEnabled = bEnable;
            // The foreach casts each entry in Buttons to ApplicationBarIconButton. Menu items are
            // covered only by IsMenuEnabled.
            foreach (ApplicationBarIconButton theButton in theAppbar.Buttons) {
                theButton.IsEnabled = bEnable;
            }
        }

        // 文件大小显示转换。
        public static string GetFileSizeAsString(long iSize)
        {   if (iSize >= DefaultValues.SizeOfKB) {
                // Thresholds are checked from KB upward, and the largest unit whose threshold is
                // reached is used for the text.
                if (iSize >= DefaultValues.SizeOfMB) {
                    if (iSize >= DefaultValues.SizeOfGB) {
                        return string.Format("{0:n2} GB", (iSize / DefaultValues.SizeOfGB));          // 保留小数点后2位。
                    }
                    return string.Format("{0:n2} MB", (iSize / DefaultValues.SizeOfMB));
                }
                return string.Format("{0:n2} KB", (iSize / DefaultValues.SizeOfKB));
            }
            // A size below SizeOfKB is printed as a whole count, with no decimal places.
            return string.Format("{0} Bytes", iSize);
        }
    }
}
