/*
 * Acts as a folder on a remote server reached over HTTP: it builds query URLs, sends list,
 * create-folder and delete requests, and parses the XML replies into file and subfolder items. All
 * requests go through one shared WebClient. Each send attaches a completion handler, and that
 * handler detaches itself before doing anything else, so later replies never reach it. Results go
 * back through the base class: NotifyContentLoaded for the object's own refresh,
 * NotifyFolderContentReady for listings asked for by callers, and NotifyFileTaskCompleted for
 * folder creation and deletion. Host, port and current path are shared state, and SetRemoteHost or
 * LoadStates must fill them before any URL is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.Windows;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.IsolatedStorage;

namespace VelroZa
{
    /// <summary>
    /// Remote counterpart of ZenteTroData_FolderBase; m_StrPath is kept with the platform directory
    /// separator and converted to '/' only when written into a URL or request body.
    /// </summary>
    public class ZenteTroData_RemoteFolder : ZenteTroData_FolderBase
    {
        #region	Inner Types

        /// <summary>
        /// Categories of failure, each mapped to a user-facing message by ShowErrorMessage; NoError
        /// has no message.
        /// </summary>
        public enum EnumServerError
	    {
            NoError = 0,
            NoServerResponse,
            HttpRequestFailed,
            ConnectionError,
            UserAuthFailed,
            Forbidden,
            ServiceUnavailable,
		    ServerInternalError
	    }

        #endregion

        //App:VelroZa
        private const string _CONST_QueryScriptPath = "/obtatro/?";
        /// <summary>
        /// Sent as the app parameter on every query URL built by GetHttpURL.
        /// </summary>
        private const string _CONST_AppID_OBTATRO = "2";
        /// <summary>
        /// Root for direct file URLs from GetPathAsFullUrl, unlike query URLs, which use the script
        /// path above.
        /// </summary>
        private const string _CONST_RemoteDataRoot = "/obtatro/home";

        /// <summary>
        /// Root element name of the XML body posted by Delete.
        /// </summary>
        private const string _CONST_XmlObtatroRequest = "ObtatroRequest";
        /// <summary>
        /// Root element name the parsers look for in server replies, compared without regard to
        /// case.
        /// </summary>
        private const string _CONST_XmlObtatroResponse = "ObtatroResponse";

        /// <summary>
        /// Host part only; any ":port" suffix is split off into m_iPortNumber by SetRemoteHost.
        /// </summary>
        private string m_StrAddr;
        private int m_iPortNumber = DefaultValues.RemoteDefPortNumber;
        /// <summary>
        /// One client serves every request, so a new request can only start after the previous one
        /// has finished or been cancelled.
        /// </summary>
        private WebClient m_HTTP_RequestHandler = new WebClient();

        /// <summary>
        /// Item passed to Delete, kept until the asynchronous reply so OnHttpUploadStringCompleted
        /// can report it, then reset to null.
        /// </summary>
        private ZenteTroDataItem_FILE m_FileTaskSourceItem;

        #region	HTTP Support

        private string GetHttpURL(string StrQuery)
        {
            return "http://" + m_StrAddr + ":" + m_iPortNumber + _CONST_QueryScriptPath + StrQuery + "&app=" + _CONST_AppID_OBTATRO + "&c=" + DateTime.Now.Ticks.ToString();
        }

        /// <summary>
        /// Cancels only while a request is in flight; the pending handler then sees e.Cancelled and
        /// skips parsing.
        /// </summary>
        public void CancelAnyHttpRequest()
        {
            if (m_HTTP_RequestHandler.IsBusy)
            {
                m_HTTP_RequestHandler.CancelAsync();
            }
        }

        /// <summary>
        /// Attaches the handler, then starts the asynchronous read. If starting throws, for example
        /// because the shared client is still busy, the handler is detached again so it cannot fire
        /// for a later request. It returns false and shows a dialog unless bShowMsgBoxOnError is
        /// false. A true result only means the request started; the outcome arrives in the handler.
        /// </summary>
        private bool SendHttpQuery(string StrQuery, OpenReadCompletedEventHandler OnHttpCompleted, bool bShowMsgBoxOnError = true)
        {
            try
		    {
                m_HTTP_RequestHandler.OpenReadCompleted += OnHttpCompleted;
			    m_HTTP_RequestHandler.OpenReadAsync(new Uri(GetHttpURL(StrQuery)));
		    }
		    catch
		    {
			    m_HTTP_RequestHandler.OpenReadCompleted -= OnHttpCompleted;
                if (bShowMsgBoxOnError)
                {
                    ShowErrorMessage(EnumServerError.HttpRequestFailed);
                }
                return false;
		    }
            return true;
	    }

        /// <summary>
        /// Picks the text to show for a failed request, checking sources in order. First comes a
        /// StatusMsg attribute in the server's XML error body. Next, if headers came back, a
        /// message chosen by status code, covering only 403 and 503. If no headers came back and
        /// the network is up, the no-response message is used. After that it tries the exception's
        /// own message, when the network is available. Last comes the generic connection-error
        /// text. It never shows a dialog, and the result is never empty.
        /// </summary>
        public string ProcessHttpResponse_GetStatusMsg(WebException WebError)
        {
	        string StrMsg = null;

            if (WebError != null)
            {
                HttpWebResponse WebResp = WebError.Response as HttpWebResponse;
                if (WebResp != null)
                {
                    // The error body may carry the server's own explanation, which takes priority
                    // over every generic message.
                    StrMsg = ProcessHttpResponse_ReadStatusMsg(WebError.Response.GetResponseStream());

                    if (string.IsNullOrEmpty(StrMsg))
                    {
                        if (WebResp.Headers != null && WebResp.Headers.Count > 0)
                        {
                            switch (WebResp.StatusCode)
                            {
                                case HttpStatusCode.Forbidden:
                                    StrMsg = ShowErrorMessage(EnumServerError.Forbidden, false);
                                    break;
                                case HttpStatusCode.ServiceUnavailable:
                                    StrMsg = ShowErrorMessage(EnumServerError.ServiceUnavailable, false);
                                    break;
                            }
                        }
                        else if (NetworkInterface.GetIsNetworkAvailable())
                        {
                            StrMsg = ShowErrorMessage(EnumServerError.NoServerResponse, false);
			            }
                    }

                    if (!string.IsNullOrEmpty(StrMsg))
                    {
                        return StrMsg;
                    }
                }
                // Reached when there was no HTTP response or nothing above matched; the exception
                // text is used only while a network is present.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    StrMsg = WebError.Message;
                }
            }
            if (string.IsNullOrEmpty(StrMsg))
            {
                StrMsg = ShowErrorMessage(EnumServerError.ConnectionError, false);
            }
            return StrMsg;
        }

        /// <summary>
        /// A Success status means the request itself went through, so no dialog is raised; a null
        /// exception still falls through to the generic connection-error dialog.
        /// </summary>
        private void ProcessHttpResponse_HandleError(WebException WebError)
        {
            if (WebError != null && WebError.Status == WebExceptionStatus.Success)
            {
                return;
            }
            MessageBox.Show(ProcessHttpResponse_GetStatusMsg(WebError));
        }

        /// <summary>
        /// Returns null when the body is not readable XML, and an empty string when it parses but
        /// holds no StatusMsg; callers treat both as "no message". The reader closes the stream
        /// when disposed.
        /// </summary>
        private string ProcessHttpResponse_ReadStatusMsg(Stream STREAM_HttpResponse)
        {
            try
            {
                using (XmlReader XML_src = XmlReader.Create(STREAM_HttpResponse, new XmlReaderSettings { CloseInput = true }))
                {
                    return ParseXml_StatusMsg(XML_src);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Looks only at the first ObtatroResponse element and its attributes, then stops, even if
        /// that element has no StatusMsg attribute.
        /// </summary>
        private string ParseXml_StatusMsg(XmlReader XML_src)
        {
            while (XML_src.Read())
            {
                if (XML_src.NodeType == XmlNodeType.Element && !string.IsNullOrEmpty(XML_src.Name) && string.Compare(XML_src.Name, _CONST_XmlObtatroResponse, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    while (XML_src.MoveToNextAttribute())
                    {
                        if (!string.IsNullOrEmpty(XML_src.Name) && string.Compare(XML_src.Name, "StatusMsg", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            return XML_src.Value;
                        }
                    }
                    break;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps a category to its fixed message and, by default, also shows it in a dialog. Callers
        /// passing false use the returned text for their own notification. Any case not listed
        /// here, such as NoError, yields null and no dialog.
        /// </summary>
        public string ShowErrorMessage(EnumServerError enError, bool bShowMsgBox = true)
        {
            string StrMsg = null;
            switch (enError)
            {
                case EnumServerError.HttpRequestFailed:
                    StrMsg = "HTTP请求失败。请确保Internet连接可用。                                                  ";
                    break;
                case EnumServerError.NoServerResponse:
                    StrMsg = "没有服务器响应。请确保hann微型服务器处于活动状态并配置正确。                                                             ";
                    break;
                case EnumServerError.ConnectionError:
                    StrMsg = "连接错误。请确保Internet连接可用。                                                   ";
                    break;
                case EnumServerError.Forbidden:
                    StrMsg = "意外的服务器响应。请确保您已经连接hann 微型服务器。                                                      ";
                    break;
                case EnumServerError.UserAuthFailed:
                    StrMsg = "用户名和/或密码错误。                     ";
                    break;
                case EnumServerError.ServiceUnavailable:
                    StrMsg = "服务器太忙。请稍后再尝试。                                      ";
                    break;
                case EnumServerError.ServerInternalError:
                    StrMsg = "服务器无法识别请求的命令。                                            ";
                    break;
            }

            if (bShowMsgBox && !string.IsNullOrEmpty(StrMsg))
            {
                MessageBox.Show(StrMsg);
            }
            return StrMsg;
        }

        #endregion


        public ZenteTroData_RemoteFolder()
        {
        }

        /// <summary>
        /// True only when a host is set and the port is positive; it does not contact the server.
        /// </summary>
        public bool IsRemoteHostSet()
        {
            if (!string.IsNullOrEmpty(m_StrAddr) && m_iPortNumber > 0)
            {
                return true;
            }
            return false;
        }

        public string GetHostAddress()
        {
            return m_StrAddr;
        }

        /// <summary>
        /// Builds a direct download URL under the data root. Each path segment is escaped, then
        /// "%2F" is turned back into "/" so the slashes survive. With path "docs" and file "my
        /// file.txt" the result is ".../obtatro/home/docs/my%20file.txt". The file name is escaped
        /// whole, so any '/' in it stays encoded.
        /// </summary>
        public string GetPathAsFullUrl(string StrTargetFile)
        {
            string StrUrl = "http://" + m_StrAddr + ":" + m_iPortNumber + _CONST_RemoteDataRoot;
            if (!string.IsNullOrEmpty(m_StrPath))
            {
                StrUrl += "/" + Uri.EscapeDataString(m_StrPath.Replace(Path.DirectorySeparatorChar, '/')).Replace("%2F", "/");
            }
            StrUrl += "/" + Uri.EscapeDataString(StrTargetFile);
            return StrUrl;
        }


        #region	Configuration

        /// <summary>
        /// Accepts "host" or "host:port" and resets the path and loaded flag, so the next refresh
        /// lists the new host's root. For "pc:8080" the address becomes "pc" and the port 8080; for
        /// "pc:abc" or "pc:0" the port falls back to the default. The history records the full
        /// string as typed, including any port. An empty or blank entry shows a dialog and changes
        /// nothing.
        /// </summary>
        public bool SetRemoteHost(string StrAddrInfo)
        {
            StrAddrInfo = StrAddrInfo.Trim();
            if (!string.IsNullOrEmpty(StrAddrInfo))
            {
                m_StrAddr = StrAddrInfo;
                m_iPortNumber = DefaultValues.RemoteDefPortNumber;
                m_StrPath = null;
                m_bIsLoaded = false;

                int iPos = StrAddrInfo.IndexOf(':');
                if (iPos >= 0)
                {
		            // TryParse writes 0 into the field on failure, so the default has to be
		            // restored here.
		            if(!int.TryParse(StrAddrInfo.Substring(iPos+1), out m_iPortNumber) || m_iPortNumber <= 0)
		            {
			            m_iPortNumber = DefaultValues.RemoteDefPortNumber;
		            }
                    m_StrAddr = StrAddrInfo.Substring(0, iPos);
                }

                UpdateRecentConnectionList(StrAddrInfo);
                return true;
            }
            MessageBox.Show("无效的远程计算机的地址。                    ");
            return false;
        }

        /// <summary>
        /// Rewrites the stored history with StrNew first, followed by the older entries that differ
        /// from it ignoring case, so a repeated host moves to the top instead of appearing twice.
        /// Copying stops once the total reaches MaxRecentConnectionCount. For history "b\ra" and
        /// new entry "a", the file becomes "a\rb". Entries are separated by '\r'.
        /// </summary>
        public static void UpdateRecentConnectionList(string StrNew)
        {
            string[] SA_RecentConnList = GetRecentConnectionList();
            using (IsolatedStorageFile STORAGE = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (SA_RecentConnList == null || SA_RecentConnList.Count() == 0)
                {
                    AppUtil.SaveTextToFile(DefaultValues.FileName_RecentConnections, StrNew, STORAGE);
                    return;
                }

                string StrData = StrNew;
                int iCount = SA_RecentConnList.Count();
                int iCountNew = 1;
                for (int i = 0; i < iCount; i++)
                {
                    if (string.Compare(SA_RecentConnList[i], StrNew, StringComparison.CurrentCultureIgnoreCase) != 0)
                    {
                        StrData += "\r" + SA_RecentConnList[i];
                        iCountNew++;
                        if (iCountNew == DefaultValues.MaxRecentConnectionCount)
                        {
                            break;
                        }
                    }
                }
                AppUtil.SaveTextToFile(DefaultValues.FileName_RecentConnections, StrData, STORAGE);
            }
        }

        /// <summary>
        /// Returns null when the history file cannot be loaded, which UpdateRecentConnectionList
        /// treats the same as an empty history.
        /// </summary>
        public static string[] GetRecentConnectionList()
        {
            string StrLines;
            using (IsolatedStorageFile STORAGE = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (AppUtil.LoadTextFromFile(DefaultValues.FileName_RecentConnections, out StrLines, STORAGE))
                {
                    return StrLines.Split('\r');
                }
            }
            return null;
        }

        #endregion


        #region	REFRESH

        /// <summary>
        /// Clears the content and re-requests the current path. The actual reload finishes later in
        /// OnHttpReply_REFRESH.
        /// </summary>
        public override void Refresh()
	    {
		    ApplyPath(m_StrPath);
		    SetFlag_RefreshContent(false);
	    }

	    /// <summary>
	    /// Completes the request started by ApplyPath. On success it replaces m_StrPath with the
	    /// server's CurrentPath and appends the sorted items to the lists that ApplyPath emptied.
	    /// NotifyContentLoaded runs in every case, including cancel and error, so listeners are
	    /// never left waiting.
	    /// </summary>
	    private void OnHttpReply_REFRESH(object sender, OpenReadCompletedEventArgs e)
	    {
		    m_HTTP_RequestHandler.OpenReadCompleted -= OnHttpReply_REFRESH;
		    if(!e.Cancelled)
		    {
			    if(e.Error == null)
			    {
				    try
				    {
					    // Set before parsing, so the folder counts as loaded even if parsing then
					    // fails.
					    m_bIsLoaded = true;
					    using (XmlReader XML_src = XmlReader.Create(e.Result, new XmlReaderSettings { CloseInput = true }))
					    {
						    List<ZenteTroDataItem_FILE> LIST_files;
						    List<ZenteTroDataItem_FILE> LIST_subfolders;
						    m_StrPath = ParseXml_LIST(XML_src, out LIST_files, out LIST_subfolders);

						    for (int i = 0; i < LIST_files.Count; i++)
						    {
							    Files.Add(LIST_files[i]);
						    }
						    for (int i = 0; i < LIST_subfolders.Count; i++)
						    {
							    Subfolders.Add(LIST_subfolders[i]);
						    }
                        }
				    }
				    catch
				    {
					    ShowErrorMessage(EnumServerError.Forbidden);	// not the micro server's listing
				    }
			    }
			    else
			    {
                    ProcessHttpResponse_HandleError(e.Error as WebException);
			    }
		    }
		    NotifyContentLoaded();
	    }

        /// <summary>
        /// Finds the ObtatroResponse element, reads its CurrentPath attribute and converts '/' to
        /// the platform separator. It then collects the Item elements that follow and sorts both
        /// lists by name. It returns null as the path when the attribute is missing or empty, or
        /// when no response element exists; in that last case both lists stay empty.
        /// </summary>
        private string ParseXml_LIST(XmlReader XML_src, out List<ZenteTroDataItem_FILE> LIST_files, out List<ZenteTroDataItem_FILE> LIST_subfolders)
        {
            LIST_files = new List<ZenteTroDataItem_FILE>();
            LIST_subfolders = new List<ZenteTroDataItem_FILE>();
            while (XML_src.Read())
            {
	            if(XML_src.NodeType == XmlNodeType.Element && !string.IsNullOrEmpty(XML_src.Name) && string.Compare(XML_src.Name, _CONST_XmlObtatroResponse, StringComparison.OrdinalIgnoreCase) == 0)
	            {
		            string StrPath = null;

		            while (XML_src.MoveToNextAttribute())
		            {
			            if(!string.IsNullOrEmpty(XML_src.Name) && string.Compare(XML_src.Name, "CurrentPath", StringComparison.OrdinalIgnoreCase) == 0)
			            {
				            StrPath = XML_src.Value;
				            if(string.IsNullOrEmpty(StrPath))
				            {
					            break;
				            }
				            StrPath = StrPath.Replace('/', Path.DirectorySeparatorChar);
				            break;
			            }
		            }

		            ParseXml_LIST_ITEM(XML_src, LIST_files, LIST_subfolders);

		            LIST_files.Sort(CompareFileItemByName);
		            LIST_subfolders.Sort(CompareFileItemByName);
		            return StrPath;
	            }
            }
            return null;
        }

        /// <summary>
        /// Culture-sensitive, case-aware ordering of names.
        /// </summary>
        private int CompareFileItemByName(ZenteTroDataItem_FILE Item_1, ZenteTroDataItem_FILE Item_2)
        {
            return string.Compare(Item_1.Name, Item_2.Name);
        }

        //Based on FileTimeToUnixTime() in http://support.microsoft.com/kb/167296 ...
        private long UnixTimeToFileTime(long iUnixTime)
        {
	        // Scales seconds to 100-nanosecond units and adds a fixed offset, giving the file-time
	        // value that DateTimeOffset.FromFileTime expects. An input of 0 returns the offset
	        // itself, and 1 returns it plus 10,000,000.
	        return (iUnixTime * 10000000L) + 116444736000000000L;
        }

        /// <summary>
        /// Reads consecutive Item elements and stops at the first element with any other name; end
        /// tags and text are skipped. An item without a Name is dropped. An item whose attributes
        /// throw is skipped silently, and reading goes on.
        /// </summary>
        private void ParseXml_LIST_ITEM(XmlReader XML_src, List<ZenteTroDataItem_FILE> LIST_files, List<ZenteTroDataItem_FILE> LIST_subfolders)
        {
            while (XML_src.Read())
            {
                if (XML_src.NodeType == XmlNodeType.Element && !string.IsNullOrEmpty(XML_src.Name))
			    {
				    if(string.Compare(XML_src.Name, "Item", StringComparison.OrdinalIgnoreCase) != 0)
				    {
					    return;
				    }

				    string StrName = null;
				    long iSize = 0;
				    ZenteTroDataItem_FILE.EnumStateFlags state = ZenteTroDataItem_FILE.EnumStateFlags.normal;
				    DateTimeOffset Timestamp = DateTimeOffset.MinValue;

                    try
                    {
                        while (XML_src.MoveToNextAttribute())
                        {
                            if (!string.IsNullOrEmpty(XML_src.Name))
                            {
                                if (string.Compare(XML_src.Name, "Name", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    StrName = XML_src.Value;
                                }
                                else if (string.Compare(XML_src.Name, "Size", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    if (!long.TryParse(XML_src.Value, out iSize))
                                    {
                                        iSize = 0;
                                    }
                                }
                                else if (string.Compare(XML_src.Name, "Type", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // A later Type attribute overrides an earlier one; only the
                                    // value "1" marks a folder.
                                    state &= ~ZenteTroDataItem_FILE.EnumStateFlags.folder;
                                    if (XML_src.Value == "1")
                                    {
                                        state |= ZenteTroDataItem_FILE.EnumStateFlags.folder;
                                    }
                                }
                                else if (string.Compare(XML_src.Name, "Timestamp", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    long iUnixTime;
                                    if (long.TryParse(XML_src.Value, out iUnixTime))
                                    {
                                        // The valid_last_write_time flag is set only when the
                                        // timestamp parses; otherwise the item keeps
                                        // DateTimeOffset.MinValue.
                                        Timestamp = DateTimeOffset.FromFileTime(UnixTimeToFileTime(iUnixTime));
                                        state |= ZenteTroDataItem_FILE.EnumStateFlags.valid_last_write_time;
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(StrName))
                        {
                            ZenteTroDataItem_FILE NewItem = new ZenteTroDataItem_FILE
                            {
                                Name = StrName,
                                Size = iSize,
                                StateFlags = state
                            };
                            NewItem.SetLastWriteTime(Timestamp);

                            if ((state & ZenteTroDataItem_FILE.EnumStateFlags.folder) != 0)
                            {
                                LIST_subfolders.Add(NewItem);
                            }
                            else
                            {
                                LIST_files.Add(NewItem);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion


        #region	Sub-folder Traveling

        /// <summary>
        /// A null path omits the path parameter, so the server lists its default location.
        /// EmptyContent must run before the send, because the reply handler appends rather than
        /// replaces.
        /// </summary>
        private void ApplyPath(string StrPath)
        {
            string Msg = "cmd=list";
            if (StrPath != null)
            {
                Msg += "&path=" + Uri.EscapeDataString(StrPath.Replace(Path.DirectorySeparatorChar, '/'));
            }
		    EmptyContent();
            SendHttpQuery(Msg, OnHttpReply_REFRESH);
        }

        #endregion


        #region	GetFolderContent

        /// <summary>
        /// Lists any path without touching this folder's own state. An empty path sends "path="
        /// with no value. If the send fails to start, the caller's handler gets three nulls right
        /// away.
        /// </summary>
        public override void GetFolderContent(string StrPath, FolderContentReadyEventHandler OnFolderContentReady)
	    {
            string Msg = "cmd=list&path=";
            // The handler subscribes to the shared event, so every notification raised afterwards
            // reaches it.
            this.OnFolderContentReady += OnFolderContentReady;
            if (!string.IsNullOrEmpty(StrPath))
            {
                Msg += Uri.EscapeDataString(StrPath.Replace(Path.DirectorySeparatorChar, '/'));
		    }
            if(!SendHttpQuery(Msg, OnHttpReply_LIST))
		    {
		        NotifyFolderContentReady(null, null, null);
		    }
	    }

	    /// <summary>
	    /// Shared by GetFolderContent and GetSiblingFolderList. It reports the parsed path and
	    /// lists once and returns. Cancellation, an HTTP error or a parse failure all end in a
	    /// single notification with nulls; only HTTP errors also show a dialog.
	    /// </summary>
	    private void OnHttpReply_LIST(object sender, OpenReadCompletedEventArgs e)
	    {
		    m_HTTP_RequestHandler.OpenReadCompleted -= OnHttpReply_LIST;
		    if(!e.Cancelled)
		    {
			    if(e.Error == null)
			    {
				    try
				    {
					    using (XmlReader XML_src = XmlReader.Create(e.Result, new XmlReaderSettings { CloseInput = true }))
					    {
						    List<ZenteTroDataItem_FILE> LIST_files;
						    List<ZenteTroDataItem_FILE> LIST_subfolders;
						    string StrPath = ParseXml_LIST(XML_src, out LIST_files, out LIST_subfolders);
						    NotifyFolderContentReady(StrPath, LIST_files, LIST_subfolders);
						    return;
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    ProcessHttpResponse_HandleError(e.Error as WebException);
                }
            }
		    NotifyFolderContentReady(null, null, null);
	    }

        #endregion


        #region	GetSiblingFolderList

        /// <summary>
        /// Lists only folders in the parent of the current path. For "a\b" the parent is "a"; for
        /// "a", with no separator, the path value is left empty, so the server's root is listed.
        /// With no current path, or when the send fails to start, the handler gets nulls at once.
        /// </summary>
        public override void GetSiblingFolderList(FolderContentReadyEventHandler OnFolderContentReady)
	    {
		    string Msg = "cmd=list&onlyfolders=1&path=";
		    this.OnFolderContentReady += OnFolderContentReady;
		    if(!string.IsNullOrEmpty(m_StrPath))
		    {
			    int iPos = m_StrPath.LastIndexOf(Path.DirectorySeparatorChar);
			    if(iPos > 0)
			    {
				    Msg += Uri.EscapeDataString(m_StrPath.Substring(0, iPos).Replace(Path.DirectorySeparatorChar, '/'));
			    }

			    if(SendHttpQuery(Msg, OnHttpReply_LIST))
			    {
				    return;
			    }
		    }
		    NotifyFolderContentReady(null, null, null);
	    }

        #endregion


        #region	GotoSubfolder

        /// <summary>
        /// Appends one level to m_StrPath in platform form and, by default, reloads through
        /// ApplyPath. The name is not checked against the server here, so a wrong name shows up
        /// only when the reload fails. A blank name shows a dialog and returns false.
        /// </summary>
        public override bool GotoSubfolder(string StrSubfolderName, bool bRefresh = true)
        {
	        StrSubfolderName = StrSubfolderName.Trim();
	        if(!string.IsNullOrEmpty(StrSubfolderName))
	        {
                if(string.IsNullOrEmpty(m_StrPath))
		        {
			        m_StrPath = StrSubfolderName;
		        }
		        else
		        {
			        m_StrPath = Path.Combine(m_StrPath, StrSubfolderName);
		        }

		        if(bRefresh)
		        {
			        ApplyPath(m_StrPath);
                }
                return true;
	        }
	        MessageBox.Show("Folder does not exist or cannot be accessed.");
	        return false;
        }

        #endregion


        #region	CreateFolder

        /// <summary>
        /// Sends the path on its own, not combined with m_StrPath. A blank path, or a request that
        /// fails to start, is reported at once as failed with the HTTP-request message and no
        /// dialog.
        /// </summary>
        public override void CreateFolder(string StrPath, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
	        string Msg = "cmd=create-folder&path=";
	        this.OnFileTaskCompleted += OnFileTaskCompleted;
	        StrPath = StrPath.Trim();
	        if(!string.IsNullOrEmpty(StrPath))
	        {
		        Msg += Uri.EscapeDataString(StrPath.Replace(Path.DirectorySeparatorChar, '/'));
                if (SendHttpQuery(Msg, OnHttpReply_CREATE_FOLDER, false))
                {
                    return;
                }
            }
            NotifyFileTaskCompleted(false, null, ShowErrorMessage(EnumServerError.HttpRequestFailed, false));
        }

        /// <summary>
        /// Success means only that the server answered without an HTTP error; the reply body is not
        /// read. Cancellation reports failure with a null message.
        /// </summary>
        private void OnHttpReply_CREATE_FOLDER(object sender, OpenReadCompletedEventArgs e)
        {
            string StrErrorMsg = null;
            bool bSuccess = false;

            m_HTTP_RequestHandler.OpenReadCompleted -= OnHttpReply_CREATE_FOLDER;
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    bSuccess = true;
                }
                else
                {
                    StrErrorMsg = ProcessHttpResponse_GetStatusMsg(e.Error as WebException);
                }
            }

            NotifyFileTaskCompleted(bSuccess, null, StrErrorMsg);
        }

        #endregion


        #region	UploadFile

        /// <summary>
        /// The path is m_StrPath combined with StrFilePath, and p carries the byte offset to resume
        /// from. Only the URL is built here; the transfer itself is done by the caller.
        /// </summary>
        public string GetUploadHttpUrl(string StrFilePath, long iFileOffset)
        {
            return GetHttpURL("cmd=upload&path=" + Uri.EscapeDataString(AppUtil.CombinePath(m_StrPath, StrFilePath).Replace(Path.DirectorySeparatorChar, '/')) + "&p=" + iFileOffset.ToString());
	    }

        #endregion


        #region	DownloadFile

        public string GetDownloadHttpUrl(string StrFilePath, long iFileOffset, long iSize)
        {
            // Like the upload URL, with s adding the number of bytes requested starting at offset
            // p.
            return GetHttpURL("cmd=download&path=" + Uri.EscapeDataString(AppUtil.CombinePath(m_StrPath, StrFilePath).Replace(Path.DirectorySeparatorChar, '/')) + "&p=" + iFileOffset.ToString() + "&s=" + iSize.ToString());
        }

        #endregion


        #region	Close Connections

        public void SendCloseConnectionsRequest()
        {
            // Passes no handler and shows no dialog, so the reply and any failure to start are
            // ignored.
            SendHttpQuery("cmd=close-connections", null, false);
        }

        #endregion


        #region	Delete

        /// <summary>
        /// Posts an XML list of names to delete, relative to the current path. With a
        /// SourceFileItem only that item is listed; with null, every selected entry in Files is
        /// listed, and Subfolders is not included. For path "a" and item "x.txt" the body holds
        /// &lt;ObtatroRequest Path="a"&gt;&lt;Item Name="x.txt"/&gt;&lt;/ObtatroRequest&gt;. Names
        /// and path are HTML-encoded so quotes and angle brackets cannot break the attributes.
        /// </summary>
        public override void Delete(ZenteTroDataItem_FILE SourceFileItem, FileTaskCompletedEventHandler OnFileTaskCompleted)
        {
            this.OnFileTaskCompleted += OnFileTaskCompleted;
            m_FileTaskSourceItem = SourceFileItem;

            try
            {
	            string StrXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "<" + _CONST_XmlObtatroRequest + " Path=\"";
	            if(!string.IsNullOrEmpty(m_StrPath))
	            {
		            StrXml += HttpUtility.HtmlEncode(m_StrPath.Replace(Path.DirectorySeparatorChar, '/'));
	            }
	            StrXml += "\">";

	            if(SourceFileItem != null)
	            {
		            StrXml += "<Item Name=\"" + HttpUtility.HtmlEncode(SourceFileItem.Name) + "\"/>";
	            }
	            else
	            {
		            for(int i = 0; i < Files.Count; i++)
		            {
			            if(Files[i].IsSelected)
			            {
				            StrXml += "<Item Name=\"" + HttpUtility.HtmlEncode(Files[i].Name) + "\"/>";
			            }
		            }
	            }

	            StrXml += "</" + _CONST_XmlObtatroRequest + ">";

                m_HTTP_RequestHandler.UploadStringCompleted += OnHttpUploadStringCompleted;
	            // Uses the upload-string event rather than OpenReadCompleted, so this reply goes
	            // to OnHttpUploadStringCompleted and not to any read handler.
	            m_HTTP_RequestHandler.UploadStringAsync(new Uri(GetHttpURL("cmd=delete")), "POST", StrXml);
            }
            catch
            {
                m_HTTP_RequestHandler.UploadStringCompleted -= OnHttpUploadStringCompleted;
		        NotifyFileTaskCompleted(false, SourceFileItem, ShowErrorMessage(EnumServerError.HttpRequestFailed, false));
                m_FileTaskSourceItem = null;
            }
        }

        /// <summary>
        /// Reports the stored source item along with the result, then clears it so the next Delete
        /// starts fresh. Cancellation reports failure with a null message.
        /// </summary>
        private void OnHttpUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            string StrErrorMsg = null;
            bool bSuccess = false;

            m_HTTP_RequestHandler.UploadStringCompleted -= OnHttpUploadStringCompleted;
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    bSuccess = true;
                }
                else
                {
                    StrErrorMsg = ProcessHttpResponse_GetStatusMsg(e.Error as WebException);
                }
            }

            NotifyFileTaskCompleted(bSuccess, m_FileTaskSourceItem, StrErrorMsg);
            m_FileTaskSourceItem = null;
        }

        #endregion


        #region	Save/Restore States

        /// <summary>
        /// Write order is address, port, then base state, and LoadStates must read in exactly this
        /// order. A null address is stored as an empty string.
        /// </summary>
        public void SaveStates(BinaryWriter SaveTo)
        {
            SaveTo.Write(m_StrAddr ?? string.Empty);
            SaveTo.Write(m_iPortNumber);
            base.SaveStates(SaveTo);
        }

        /// <summary>
        /// Restores fields directly without going through SetRemoteHost, so the recent-connection
        /// history is not changed.
        /// </summary>
        public void LoadStates(BinaryReader LoadFrom)
        {
            m_StrAddr = LoadFrom.ReadString();
            m_iPortNumber = LoadFrom.ReadInt32();
            base.LoadStates(LoadFrom);
        }

        #endregion
    }
}
