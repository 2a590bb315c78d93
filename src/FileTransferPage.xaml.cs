using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Resources;


namespace VelroZa
{
    public partial class FileTransferPage : PhoneApplicationPage
    {
        private const string _CONST_ErrorMsg_NoFilesSelected    = "没有被文件选中。          "; 
        private const string _CONST_ErrorMsg_NoFilesFound       = "没有找打文件         ";
        private const string _CONST_ErrorMsg_TargetFolderNotFound = "没有找到目标文件夹。                   ";
        private const string _CONST_ErrorMsg_SourceFolderNotFound = "原文件夹没有找到。               "; 

        /// <summary>
        /// Only one handler is active at a time. It is aborted before being replaced and when the
        /// page is left.
        /// </summary>
        private FileTransferHandler m_FileTransferHandler;   // owner of the current active HTTP connections & file stream

        private DispatcherTimer m_TIMER_UpdateStatus;

        private ZenteTroData_FileTransferQueue m_FileTransferQueue    = null;
        /// <summary>
        /// True when the queue was built from a "temp" query value. Its single item then lives in
        /// the temp folder and is deleted after it finishes. The flag is saved with the queue.
        /// </summary>
        private bool m_bIsTempPathItem                      = false;

        // Constructor
        public FileTransferPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Transfers keep running under the lock screen only if the user option allows it.
            // OnNavigatedFrom restores idle detection.
            App.RunUnderLockedScreen(true);

            // Init is deferred with BeginInvoke so the progress bar can appear before state is
            // restored and the list is built.
            ShowProgressBar(true);

            //创立
            Dispatcher.BeginInvoke(() => {
                Init();
            });
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The status timer stops before the handler is aborted, so no tick runs against a
            // discarded handler.
            StartUpdateStatusTimer(false);

            if (m_FileTransferHandler != null)
            {
                // Abort clears the handler's page reference. A worker that then fails cannot call
                // back into this page.
                m_FileTransferHandler.Abort();
                m_FileTransferHandler = null;
            }

            App.RunUnderLockedScreen(false);

            base.OnNavigatedFrom(e);
        }

        // Read the transfer mode from the query string
        private bool GetFileTransferMode(out ZenteTroData_FileTransferQueue.EnumMode enFileTransferMode)
        {
            string StrValue = "";

            // Only "upload" and "download" are accepted, compared case-sensitively. A missing or
            // other value returns false, and Init navigates back.
            enFileTransferMode = ZenteTroData_FileTransferQueue.EnumMode.download;

            //参数
            if (NavigationContext.QueryString.TryGetValue("mode", out StrValue))
            {
                if (string.Compare(StrValue,"upload") == 0)
                {
                    enFileTransferMode = ZenteTroData_FileTransferQueue.EnumMode.upload;
                    return true;
                }
                else if (string.Compare(StrValue,"download") == 0)
                {
                    return true;
                }
            }

            return false;
        }

        // When page is tombstoned
        public void SaveStates()
        {
            // File layout: one Boolean (m_bIsTempPathItem), then the queue's own state.
            // LoadSavedStates reads them in the same order.
            try
            {
                using (IsolatedStorageFile f = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (m_FileTransferQueue != null)
                    {


                        BinaryWriter writer = new BinaryWriter(f.OpenFile(DefaultValues.StateFileName_FileTransfer, FileMode.Create));

                        writer.Write(m_bIsTempPathItem);

                        m_FileTransferQueue.SaveStates(writer);

                        writer.Close();
                    }
                    else
                    {
                        // A null queue leaves nothing to resume. DeleteFile on a missing file
                        // throws, and the catch absorbs that.
                        f.DeleteFile(DefaultValues.StateFileName_FileTransfer);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A successful restore sets DataContext, which Init uses to tell a resumed session from a
        /// new one. The file is then deleted so the state is restored only once.
        /// </summary>
        private void LoadSavedStates()
        {
            try
            {
                using (IsolatedStorageFile f = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (f.FileExists(DefaultValues.StateFileName_FileTransfer))
                    {
                        using (BinaryReader reader = new BinaryReader(f.OpenFile(DefaultValues.StateFileName_FileTransfer, FileMode.Open)))
                        {
                            m_bIsTempPathItem = reader.ReadBoolean();

                            m_FileTransferQueue = ZenteTroData_FileTransferQueue.CreateFromSavedStates(reader);

                            DataContext = m_FileTransferQueue;    // 设置数据绑定

                            reader.Close();
                        }

                        f.DeleteFile(DefaultValues.StateFileName_FileTransfer);
                    }
                }
            }
            catch { }
        }

        private void Init()
        {
            string StrTemp;

            //从存储器中恢复
            LoadSavedStates();

            //如果没有恢复
            if (DataContext == null)
            {
                //文件传输模式
                ZenteTroData_FileTransferQueue.EnumMode enFileTransferMode;

                //取文件传送状态
                if (!GetFileTransferMode(out enFileTransferMode))
                {
                    //返回
                    NavigationService.GoBack();
                    // The page is leaving, so no queue is built.
                    return;
                }

                m_FileTransferQueue = new ZenteTroData_FileTransferQueue(enFileTransferMode);

                //设置数据绑定
                DataContext = m_FileTransferQueue;

                //临时指示
                if (NavigationContext.QueryString.TryGetValue("temp", out StrTemp))
                {
                    // A missing or unparsable "size" leaves the size at 0.
                    long iFileSize = 0;
                    string StrFilePath = StrTemp;

                    //临时路径
                    m_bIsTempPathItem = true;

                    if (NavigationContext.QueryString.TryGetValue("size", out StrTemp))
                    {
                        if (!Int64.TryParse(StrTemp, out iFileSize))
                        {
                            iFileSize = 0;
                        }
                    }

                    // In temp mode the queue always holds exactly one item, built from "temp" and
                    // "size".
                    m_FileTransferQueue.Items.Add(new ZenteTroDataItem_TRANSFER(StrFilePath, iFileSize));
                }
                else
                {
                    //非临时路径
                    m_bIsTempPathItem = false;

                    //选择是什么
                    if (NavigationContext.QueryString.TryGetValue("sel", out StrTemp))
                    {
                        //是
                        int iSelIndex = -1;
                        bool bSelIsFolder = false;

                        // If "sel" is not a number, InitList is not called. With an empty queue,
                        // Init ends the session with a message and closes the page.
                        if (Int32.TryParse(StrTemp, out iSelIndex))
                        {
                            //文件夹指示
                            if (NavigationContext.QueryString.TryGetValue("folder", out StrTemp))
                            {
                                // Only the exact value "1" marks the selection as a folder.
                                if (StrTemp == "1")
                                {
                                    bSelIsFolder = true;
                                }
                            }

                            //初始化列表
                            m_FileTransferQueue.InitList(iSelIndex, bSelIsFolder);
                        }
                    }
                    else
                    {
                        //不是
                        m_FileTransferQueue.InitList();
                    }
                }


                //设置旗帜以刷新内容
                if (m_FileTransferQueue.Mode == ZenteTroData_FileTransferQueue.EnumMode.download)
                {
                    // A download writes into the local folder and an upload into the remote one.
                    // The side that receives files is flagged to refresh its listing.
                    App.LocalFolder.SetFlag_RefreshContent();
                }
                else
                {
                    App.RemoteFolder.SetFlag_RefreshContent();
                }
            }

            ShowProgressBar(false);

            // Resumed and new sessions both continue from here.
            if (m_FileTransferQueue.Items.Count > 0)
            {
                StartNextItem();
            }
            else
            {
                EndSession("没有选中文件            ", true);
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Download
        private bool DoFileDownload(ZenteTroDataItem_TRANSFER SelItem)
        {
            // Start returns null if the first request could not be issued. The caller then marks
            // the item aborted.
            m_FileTransferHandler =
                FileTransferHandler.Start(this, SelItem, false);

            if (m_FileTransferHandler != null)
            {
                StartUpdateStatusTimer();
                return true;
            }

            return false;
        }

        private void StartUpdateStatusTimer(bool bStart = true)
        {
            if (bStart)
            {
                if (m_TIMER_UpdateStatus == null)
                {
                    // Workers update only the handler's byte count, off the UI thread. Every 1.5 s
                    // this timer copies that count to the bound item on the UI thread.
                    m_TIMER_UpdateStatus = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    // The Tick handler is attached only when the timer is first created. Later
                    // starts reuse it.
                    m_TIMER_UpdateStatus.Tick += new EventHandler(OnUpdateStatusTimer_Tick);
                }

                m_TIMER_UpdateStatus.Start();
            }
            else
            {
                if (m_TIMER_UpdateStatus != null)
                {
                    m_TIMER_UpdateStatus.Stop();
                }
            }
        }

        private void OnUpdateStatusTimer_Tick(object sender, EventArgs e)
        {
            if (m_FileTransferHandler != null)
            {
                m_FileTransferHandler.RefreshStatus();
            }
        }




        /// /////////////////////////////////////////////////////////////////////
        // Upload

        private bool DoFileUpload(ZenteTroDataItem_TRANSFER SelItem)
        {
            m_FileTransferHandler =
                FileTransferHandler.Start(this, SelItem, true);

            if (m_FileTransferHandler != null)
            {
                StartUpdateStatusTimer();
                return true;
            }

            return false;
        }






        /// ////////////////////////////////////////////////////////////////////
        // Process Helpers

        private void StartNextItem()
        {
            ZenteTroDataItem_TRANSFER FTQitem;

            //得到下一项
            FTQitem = m_FileTransferQueue.GetNextItem();

            //如果是活跃的
            if (m_FileTransferHandler != null)
            {
                // The previous handler is aborted before the next item starts, so its request and
                // file stream are released.
                m_FileTransferHandler.Abort();
                m_FileTransferHandler = null;
            }

            if (FTQitem != null)
            {
                //文件夹
                if (FTQitem.IsFolder)
                {
                    // A folder item is not transferred itself. The target folder is ensured first,
                    // then the folder is expanded into queue items: OnTargetFolderChecked, then
                    // ResolveFolder, then OnResolveFolderCompleted, then StartNextItem.
                    FTQitem.ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.active;

                    //确定目标文件夹
                    if (!m_FileTransferQueue.EnsureTargetFolder(FTQitem, OnTargetFolderChecked))
                    {
                        FTQitem.ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.aborted;

                        EndSession("没有找到文件夹                      ");
                    }

                    return;
                }

                //开始文件传输
                StartFileTransfer();
            }
            else
            {
                // An empty queue shows a message and closes the page. A finished queue that has
                // items keeps the page open with the app bar shown.
                if (m_FileTransferQueue.Items.Count <= 0)
                {
                    TransferQueueListBox.Dispatcher.BeginInvoke(() =>
                    {
                        EndSession("没有找到文件         ", true);
                    });
                }
                else
                {
                    EndSession();
                }
            }
        }

        /// <summary>
        /// With no message and bClosePage false, this only stops the timer and shows the app bar.
        /// </summary>
        private void EndSession(string StrMsg = null, bool bClosePage = false)
        {
            StartUpdateStatusTimer(false);

            if (!String.IsNullOrEmpty(StrMsg))
            {
                MessageBox.Show(StrMsg);
            }

            if (bClosePage)
            {
                //关闭页面
                NavigationService.GoBack();
            }
            else
            {
                //否则，等待，直到下一个请求
                ApplicationBar.IsVisible = true;
            }
        }

        private void StartFileTransfer()
        {
            ZenteTroDataItem_TRANSFER CurItem = m_FileTransferQueue.GetCurrentItem();

            TransferQueueListBox.Dispatcher.BeginInvoke(() =>
            {
                TransferQueueListBox.ScrollIntoView(CurItem);
            });

            CurItem.ProgressState = ZenteTroDataItem_TRANSFER.EnumProgressState.active;

            //Select send or recv
            if (m_FileTransferQueue.Mode == ZenteTroData_FileTransferQueue.EnumMode.download)
            {
                //Fail
                if (!DoFileDownload(CurItem))
                {
                    FinishItem(CurItem, ZenteTroDataItem_TRANSFER.EnumProgressState.aborted);
                }
            }
            else
            {
                //Fail
                if (!DoFileUpload(CurItem))
                {
                    FinishItem(CurItem, ZenteTroDataItem_TRANSFER.EnumProgressState.aborted);
                }
            }
        }


        /// <summary>
        /// Handlers reach this method through Dispatcher.BeginInvoke, so it runs on the UI thread
        /// when called from a worker.
        /// </summary>
        private void FinishItem(ZenteTroDataItem_TRANSFER SelItem, ZenteTroDataItem_TRANSFER.EnumProgressState enFinalState, string StrMsg = null)
        {
            SelItem.ProgressState = enFinalState;

            if (!string.IsNullOrEmpty(StrMsg))
            {
                MessageBox.Show(StrMsg);
            }

            //删除临时文件
            if (m_bIsTempPathItem && !App.StateFlags.ISSET_AppDeactivated())
            {
                // Temp files are kept once the app has been deactivated, because the saved queue
                // may still refer to them.
                AppUtil.DeleteTempFile(SelItem.GetFilePath());
            }

            // An aborted item stops the whole session. The remaining items are not attempted.
            if (enFinalState == ZenteTroDataItem_TRANSFER.EnumProgressState.aborted)
            {
                EndSession(null);
            }
            else
            {
                //下一项
                StartNextItem();
            }
        }


        /// ////////////////////////////////////////////////////////////////////
        // Folder Copy

        private void OnTargetFolderChecked(object sender, EventArgs e)
        {
            ZenteTroDataItem_TRANSFER CurItem = m_FileTransferQueue.GetCurrentItem();

            // The handler is detached on every call, so it runs only once per folder check.
            m_FileTransferQueue.OnTargetFolderChecked -= OnTargetFolderChecked;

            // If the current item is no longer an active folder, the session ends instead of
            // expanding it.
            if ((CurItem != null)
                && CurItem.IsFolder
                && (CurItem.ProgressState == ZenteTroDataItem_TRANSFER.EnumProgressState.active))
            {
                //扫描整个文件夹
                if (!m_FileTransferQueue.ResolveFolder(CurItem, OnResolveFolderCompleted))
                {
                    EndSession("找不到源文件夹。                ");
                }
            }
            else
            {
                EndSession();
            }
        }

        private void OnResolveFolderCompleted(object sender, EventArgs e)
        {
            m_FileTransferQueue.OnResolveFolderCompleted -= OnResolveFolderCompleted;

            StartNextItem();
        }

        /// ////////////////////////////////////////////////////////////////////
        // UI Control

        private void ShowProgressBar(bool bShow)
        {
            if(bShow)
            {
                LoadingProgressBar.IsIndeterminate = true;
                LoadingProgressBar.Visibility = Visibility.Visible;
            }
            else
            {
                LoadingProgressBar.IsIndeterminate = false;
                LoadingProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        private void AppBar_OnBack(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        /// <summary>
        /// While obscured, only the status timer stops, and the transfer itself continues. On
        /// unobscure, RefreshStatus syncs the byte count. The timer restarts only if the item is
        /// still active.
        /// </summary>
        public void SetScreenLocked(bool bLocked)
        {
            if (bLocked)
            {
                StartUpdateStatusTimer(false);
            }
            else
            {
                if ((m_FileTransferHandler != null) && m_FileTransferHandler.RefreshStatus())
                {
                    StartUpdateStatusTimer();
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////
        // Transfer Class
        private class FileTransferHandler
        {
            /// <summary>
            /// A handler serves a single item. Cleanup clears its page, item and stream, so it is
            /// not reused after FinishItem or Abort.
            /// </summary>
            protected FileTransferPage m_UIPage         = null;
            protected ZenteTroDataItem_TRANSFER m_SourceItem          = null;
            protected IsolatedStorageFileStream m_FileStream        = null;

            protected HttpWebRequest m_HTTP_request    = null;

            public ZenteTroDataItem_TRANSFER SourceItem
            {
                get { return m_SourceItem; }
            }

            /// <summary>
            /// Seeded from the item's saved TransferredSize in Start, so a resumed item continues
            /// from its offset.
            /// </summary>
            public long TransferredSize { get; set; }

            ///////////////////////////////////////////////////////////////////
            // Init

            public FileTransferHandler(FileTransferPage UIPage, ZenteTroDataItem_TRANSFER SelItem)
            {
                m_UIPage    = UIPage;
                m_SourceItem = SelItem;
                TransferredSize = 0;
            }

            /// <summary>
            /// Returns the started handler, or null if the first request failed. Uploads receive
            /// m_bIsTempPathItem so they open the file from the temp folder.
            /// </summary>
            public static FileTransferHandler Start(FileTransferPage UIPage, ZenteTroDataItem_TRANSFER SelItem, bool bUpload)
            {
                if (bUpload)
                {
                    FileTransferHandler_UPLOAD NewUploadHandler = new FileTransferHandler_UPLOAD(UIPage, SelItem, UIPage.m_bIsTempPathItem);
                    if (NewUploadHandler.Start())
                    {
                        return NewUploadHandler;
                    }
                }
                else
                {
                    FileTransferHandler_DOWNLOAD NewDownloadHandler = new FileTransferHandler_DOWNLOAD(UIPage, SelItem);
                    if (NewDownloadHandler.Start())
                    {
                        return NewDownloadHandler;
                    }
                }

                return null;
            }

            public bool RefreshStatus()
            {
                ZenteTroDataItem_TRANSFER SelItem = m_SourceItem;

                if (SelItem != null)
                {
                    SelItem.TransferredSize = TransferredSize;

                    if (SelItem.ProgressState == ZenteTroDataItem_TRANSFER.EnumProgressState.active)
                    {
                        return true;
                    }
                }

                return false;
            }

            public void FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState enFinalState, string StrMsg = null)
            {
                FileTransferPage UIPage             = m_UIPage;
                ZenteTroDataItem_TRANSFER SelItem     = m_SourceItem;
                // The fields are copied into locals because Cleanup below clears them before the
                // dispatched call runs.
                long iTransferredSize               = TransferredSize;

                if ((UIPage != null) && (SelItem != null))
                {
                    UIPage.Dispatcher.BeginInvoke(() => {

                        SelItem.TransferredSize = iTransferredSize;

                        UIPage.FinishItem(SelItem, enFinalState, StrMsg);
                    });
                }

                // Cleanup runs right away, not in the dispatched call, so the file is closed
                // before the UI starts the next item.
                Cleanup();
            }

            private void Cleanup()
            {
                m_UIPage = null;
                m_SourceItem = null;

                m_HTTP_request = null;

                if (m_FileStream != null)
                {
                    //无论如何关闭文件
                    m_FileStream.Close();
                    m_FileStream = null;
                }
            }

            public void Abort()
            {
                try
                {
                    if (m_HTTP_request != null)
                    {
                        // Aborting the request ends any pending Begin callback with an exception.
                        // Cleanup then clears the page reference, so that failure reaches
                        // FinishItem with no page to notify.
                        m_HTTP_request.Abort();
                        m_HTTP_request = null;
                    }

                    Cleanup();
                }
                catch { }
            }
        }

        private class FileTransferHandler_UPLOAD : FileTransferHandler
        {
            ///////////////////////////////////////////////////////////////////
            // Constants
            private const int _CONST_UploadFileChunkSize = 1053696;

            private bool m_bIsTempPathItem = false;

            public FileTransferHandler_UPLOAD(FileTransferPage UIPage, ZenteTroDataItem_TRANSFER SelItem, bool bIsTempPathItem = false)
                : base(UIPage, SelItem)
            {
                m_bIsTempPathItem = bIsTempPathItem;
            }

            public bool Start()
            {
                try
                {
                    //已经传输的文件大小
                    TransferredSize = m_SourceItem.TransferredSize;

                    //发送下一个文件传输请求
                    UploadNextFileChunk();

                    return true;
                }
                catch { }

                return false;
            }

            private void UploadNextFileChunk()
            {
                // Every chunk is a new POST whose URL carries the current offset.
                string StrHttpUrl = App.RemoteFolder.GetUploadHttpUrl(m_SourceItem.GetFilePath(), TransferredSize);

                //建立HTTP请求
                m_HTTP_request =
                    (HttpWebRequest)WebRequest.Create(StrHttpUrl);

                //HTTP post
                m_HTTP_request.Method = "POST";
                // The request stream is obtained asynchronously. The file is opened in the
                // callback.
                m_HTTP_request.BeginGetRequestStream(OnRequestStreamReady, m_SourceItem);
            }

            private void OnRequestStreamReady(IAsyncResult result)
            {
                string StrMsg = null;

                try
                {
                    //得到数据包的流
                    Stream HTTP_stream 
                        = m_HTTP_request.EndGetRequestStream(result);


                    //如果文件不是打开的
                    if (m_FileStream == null)
                    {
                        // The file stays open across chunks and is closed only by Cleanup.
                        using (IsolatedStorageFile f = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (m_bIsTempPathItem)
                            {
                                //打开
                                m_FileStream = AppUtil.OpenTempFileStream(m_SourceItem.GetFilePath(), FileMode.Open, f);
                            }
                            else
                            {
                                //打开
                                m_FileStream =
                                    f.OpenFile(App.LocalFolder.GetAbsLocalPath(m_SourceItem.GetFilePath()), FileMode.Open);
                            }
                        }
                    }

                    //启动工作线程
                    FileUploadThreadProc ThreadProcObj
                                          = new FileUploadThreadProc(HTTP_stream);

                    // Writing the body blocks, so it runs on a separate thread. The handler is
                    // passed in as the thread argument.
                    Thread UploadThread = new Thread(new ParameterizedThreadStart(ThreadProcObj.ThreadProc));

                    UploadThread.Start(this);

                    return;
                }
                catch (Exception Err)
                {
                    if (Err is WebException)
                    {
                        StrMsg = App.RemoteFolder.ProcessHttpResponse_GetStatusMsg((WebException)Err);
                    }

                    if (String.IsNullOrEmpty(StrMsg))
                    {
                        StrMsg = Err.Message;
                    }
                }

                // Any failure here aborts the item. The message is the server status text for a
                // WebException, otherwise the exception message.
                FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState.aborted, StrMsg);
            }

            //Upload worker thread
            private class FileUploadThreadProc
            {
                private Stream m_HTTP_stream;

                public FileUploadThreadProc(Stream HttpStream)
                {
                    m_HTTP_stream = HttpStream;
                }

                private void Cleanup()
                {
                    if (m_HTTP_stream != null)
                    {
                        //无论如何关闭HTTP流
                        m_HTTP_stream.Close();
                        m_HTTP_stream = null;
                    }
                }

                public void ThreadProc(object ParamObj)
                {
                    FileTransferHandler_UPLOAD HandlerIns
                        = (FileTransferHandler_UPLOAD)ParamObj;

                    string StrMsg = null;

                    //这流是有效的吗？
                    if (m_HTTP_stream != null)
                    {
                        //把文件写入网络流
                        try
                        {
                            int ReadCount = 0;
                            int SendByteCount = _CONST_UploadFileChunkSize;
                            byte[] DataBuffer = new byte[4096];

                            //文件流
                            IsolatedStorageFileStream FileStream = HandlerIns.m_FileStream;

                            //定位读取位置
                            FileStream.Seek(HandlerIns.TransferredSize, SeekOrigin.Begin);

                            //写入HTTP
                            while ((ReadCount = FileStream.Read(DataBuffer, 0, DataBuffer.Length)) > 0)
                            {
                                m_HTTP_stream.Write(DataBuffer, 0, ReadCount);

                                // The count is updated after each write, so the timer shows
                                // progress and the next URL starts from here.
                                HandlerIns.TransferredSize += ReadCount;
                                SendByteCount -= ReadCount;

                                if (SendByteCount <= 0)
                                {
                                    break;
                                }
                            }

                            // The request stream is closed before BeginGetResponse, which
                            // completes the POST body.
                            Cleanup();

                            HandlerIns.BeginGetResponse();

                            return;
                        }
                        catch (Exception Err)
                        {
                            //Fail
                            StrMsg = Err.Message;
                        }
                    }

                    Cleanup();
                    HandlerIns.FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState.aborted, StrMsg);
                }
            }

            private void BeginGetResponse()
            {
                m_HTTP_request.BeginGetResponse(OnResponseReady, m_SourceItem);
            }

            private void OnResponseReady(IAsyncResult result)
            {
                String StrErrMsg = null;

                try
                {
                    HttpWebResponse response = 
                        (HttpWebResponse)m_HTTP_request.EndGetResponse(result);

                    // An OK response ends one chunk. Chunks continue until TransferredSize reaches
                    // the item's FileSize.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        //数据包已成功发射,实际上已经完成了一个文件块的上传任务
                        if (TransferredSize < m_SourceItem.FileSize)
                        {
                            //启动下一个文件块
                            UploadNextFileChunk();
                        }
                        else
                        {
                            FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState.done);
                        }

                        return;
                    }
                    else
                    {
                        // A status other than OK aborts the item with the server's status text.
                        StrErrMsg = response.StatusDescription;        // 有故障
                    }
                }
                catch (Exception Err)
                {
                    if (Err is WebException)
                    {
                        StrErrMsg = App.RemoteFolder.ProcessHttpResponse_GetStatusMsg((WebException)Err);
                    }

                    if (String.IsNullOrEmpty(StrErrMsg))
                    {
                        StrErrMsg = Err.Message;
                    }
                }

                FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState.aborted, StrErrMsg);
            }

        }

        private class FileTransferHandler_DOWNLOAD : FileTransferHandler
        {
            public FileTransferHandler_DOWNLOAD(FileTransferPage UIPage, ZenteTroDataItem_TRANSFER SelItem)
                : base(UIPage, SelItem)
            {
            }

            public bool Start()
            {
                try
                {
                    //已经传输的文件大小
                    TransferredSize = m_SourceItem.TransferredSize;

                    //发送下一个文件传输请求
                    DownloadNextFileChunk();

                    return true;
                }
                catch { }

                return false;
            }

            private void DownloadNextFileChunk()
            {
                // Every GET URL carries the current offset. A new request follows each response
                // that carried data.
                string StrHttpUrl = App.RemoteFolder.GetDownloadHttpUrl(m_SourceItem.GetFilePath(),
                    TransferredSize, 3145728);

                //建立HTTP请求
                m_HTTP_request =
                    (HttpWebRequest)WebRequest.Create(StrHttpUrl);

                //设置属性
                m_HTTP_request.AllowReadStreamBuffering = false; // forces response to return immediately

                //GET
                m_HTTP_request.BeginGetResponse(OnResponseReady, m_SourceItem);
            }

            private void OnResponseReady(IAsyncResult result)
            {
                string StrMsg = null;

                try
                {
                    HttpWebResponse response =
                        (HttpWebResponse)m_HTTP_request.EndGetResponse(result);

                    //回应是好的
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        //如果文件不是打开的
                        if (m_FileStream == null)
                        {
                            // OpenOrCreate keeps existing bytes, so a resumed download writes from
                            // its saved offset instead of truncating.
                            using (IsolatedStorageFile f =
                            IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                //打开
                                m_FileStream =
                                    f.OpenFile(App.LocalFolder.GetAbsLocalPath(m_SourceItem.GetFilePath()),
                                    FileMode.OpenOrCreate);
                            }
                        }

                        //启动工作线程
                        FileDownloadThreadProc ThreadProcObj
                                              = new FileDownloadThreadProc(response);

                        // Reading the response blocks, so it runs on a separate thread.
                        Thread RecvThread = new Thread(new ParameterizedThreadStart(ThreadProcObj.ThreadProc));

                        RecvThread.Start(this);

                        return;
                    }
                    else
                    {
                        StrMsg = response.StatusDescription;
                    }
                }
                catch (Exception Err)
                {
                    if (Err is WebException)
                    {
                        StrMsg = App.RemoteFolder.ProcessHttpResponse_GetStatusMsg((WebException)Err);
                    }

                    if (String.IsNullOrEmpty(StrMsg))
                    {
                        StrMsg = Err.Message;
                    }
                }

                FinishItem(ZenteTroDataItem_TRANSFER.EnumProgressState.aborted, StrMsg);
            }

            //Download worker thread
            private class FileDownloadThreadProc
            {
                private HttpWebResponse m_HTTP_response;

                public FileDownloadThreadProc(HttpWebResponse HTTP_response)
                {
                    m_HTTP_response = HTTP_response;
                }

                private void Cleanup()
                {
                    if (m_HTTP_response != null)
                    {
                        //无论如何关闭HTTP回应
                        m_HTTP_response.Close();
                        m_HTTP_response = null;
                    }
                }


                public void ThreadProc(object ParamObj)
                {
                    FileTransferHandler_DOWNLOAD HandlerIns
                        = (FileTransferHandler_DOWNLOAD)ParamObj;

                    // The state stays aborted unless an empty response marks the end of the file.
                    ZenteTroDataItem_TRANSFER.EnumProgressState enLoopState = ZenteTroDataItem_TRANSFER.EnumProgressState.aborted;
                    string StrMsg = null;

                    //回应流开放
                    if (m_HTTP_response != null)
                    {
                        try
                        {
                            //回应是好的吗？
                            if (m_HTTP_response.StatusCode == HttpStatusCode.OK)
                            {
                                int ReadCount;
                                //	///////////////////////////////////////////////////////////////////////
                                // Start Reading 4k chunk off of TCP Stream.
                                byte[] DataBuffer = new byte[4096];
                                //是否收到任何字节?
                                bool bBytesReceived = false;
                                Stream responseStream = m_HTTP_response.GetResponseStream();
                                IsolatedStorageFileStream FileStream = HandlerIns.m_FileStream;

                                //定位写入位置
                                FileStream.Seek(HandlerIns.TransferredSize, SeekOrigin.Begin);

                                while ((ReadCount = responseStream.Read(DataBuffer, 0, DataBuffer.Length)) > 0)
                                {
                                    //写入有效数据包到文件
                                    FileStream.Write(DataBuffer, 0, ReadCount);

                                    HandlerIns.TransferredSize += ReadCount;

                                    bBytesReceived = true;
                                }

                                responseStream.Close();

                                /////////////////////////////////////////////////////////////////////////////
                                // Signal Host that we need the next chunk of our file.
                                if (bBytesReceived || HandlerIns.m_SourceItem.FileSize < 0)
                                {
                                    // Only the response is closed here. The file stream stays open
                                    // for the next chunk.
                                    Cleanup();
                                    HandlerIns.DownloadNextFileChunk();
                                    return;
                                }
                                else
                                {
                                    FileStream.Close();
                                    enLoopState = ZenteTroDataItem_TRANSFER.EnumProgressState.done;
                                }

                            }
                            else
                            {
                                StrMsg = m_HTTP_response.StatusDescription;
                            }
                        }
                        catch (Exception Err)
                        {
                            //Fail
                            StrMsg = Err.Message;
                        }
                    }

                    Cleanup();
                    // This runs on the worker thread. FinishItem sends the UI update to the page's
                    // dispatcher.
                    HandlerIns.FinishItem(enLoopState, StrMsg);
                }
            }
        }
    }
}
