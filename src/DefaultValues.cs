/*
 * Shared constants for the app: storage folder and file names, display strings and separators, a
 * caption indent, byte-size units, the recent-connection limit and the default remote port.
 */
using System.Windows;

namespace VelroZa
{
    internal static class DefaultValues
    {
        public const string DataRootPath = "data"; // WP7: WP7模拟器下固定隔离应用程序路径 ( 参见：文件输入和输出(XNA) - 在应用程序数据文件夹中存储文件 —— http://msdn.microsoft.com/zh-cn/library/cc838766(v=VS.92).aspx#StoringFilesLocally )
        public const string TempRootPath = "tmp";

        public const string DisplayText_RootPath = "*首页  "; // WP7: 加空格解决图表在无active状态时重叠问题 (实际路径为部分情况下会用到, 参见 ZenteTroData_FolderBase.GetPathDisplayText())
        public const string DisplayText_Subfolders = "(子文件夹)      "; // WP7: 加空格: (1)留出可快速vertical浏览的滚动条空间 (2)解决文本被切断像个错误
        public const string DisplayText_ItemSeparator = " • ";
        public const char DisplayText_PathSeparatorChar = '»';

        public const double SubfolderLeftCaptionMargin = 24.0f;  // 往右错进一点, for left column (for bold-type items only)=> SelectionBox IsSelected FALSE

        /// <summary>
        /// Units are binary, so 1536 bytes / SizeOfKB gives 1.5 KB, and SizeOfMB is 1,048,576
        /// bytes.
        /// </summary>
        public const double SizeOfKB = 1024.0;
        public const double SizeOfMB = 1024.0 * 1024.0;
        public const double SizeOfGB = 1024.0 * 1024.0 * 1024.0;

        public const string FileName_AppOptions = "AppOptions.dat";
        public const string FileName_RecentConnections = "RecentConnections.dat";
        /// <summary>
        /// Upper bound on how many recent connections are kept.
        /// </summary>
        public const int MaxRecentConnectionCount = 5;
        public const int RemoteDefPortNumber = 3888;

        /// <summary>
        /// Separate state files for the local folder, remote folder, file viewer and transfer
        /// views.
        /// </summary>
        public const string StateFileName_LocalFolder = "LocalFolderStates.dat";
        public const string StateFileName_RemoteFolder = "RemoteFolderStates.dat";
        public const string StateFileName_FileViewer = "FileViewerStates.dat";
        public const string StateFileName_FileTransfer = "FileTransferStates.dat";
    }
}
