// Stands in for the PC-side "hann micro server" that Obtatro File Transporter (VelroZa) talks to: an HTTP
// file server over a real folder, answering on http://127.0.0.1:PORT/obtatro/.
//
//   GET  /obtatro/?cmd=list[&onlyfolders=1][&path=P]      folder listing as <ObtatroResponse CurrentPath="P"><Item .../></ObtatroResponse>
//   GET  /obtatro/?cmd=create-folder&path=P               creates folder P (and parents)
//   GET  /obtatro/?cmd=close-connections                  does nothing
//   POST /obtatro/?cmd=delete                             body <ObtatroRequest Path="P"><Item Name="N"/>...</ObtatroRequest>
//   POST /obtatro/?cmd=upload&path=P&p=OFFSET             body = bytes written into file P at OFFSET (0 creates or truncates)
//   GET  /obtatro/?cmd=download&path=P&p=OFFSET&s=SIZE    up to SIZE bytes of file P from OFFSET
//   GET  /obtatro/home/P/NAME                             the file itself
//
// Every query also carries &app=2&c=TICKS, which is ignored. Failures answer an HTTP error status with the body
// <ObtatroResponse StatusMsg="why"/>. Each request is handled on a ThreadPool thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ObtatroServer
{
    public sealed class Server : IDisposable
    {
        private const string QueryPath = "/obtatro/";
        private const string HomePath = "/obtatro/home/";
        private const string XmlType = "text/xml; charset=utf-8";
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly HttpListener m_Listener;
        private readonly Thread m_Thread;
        private volatile bool m_bStopped;

        public Server(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            Port = port;
            m_Listener = new HttpListener();
            m_Listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            m_Listener.Start();
            m_Thread = new Thread(Listen) { IsBackground = true, Name = "ObtatroServer" };
            m_Thread.Start();
        }

        public int Port { get; }

        public string Folder { get; }

        /// <summary>Raised (on a ThreadPool thread) with "METHOD url -> status" after each request.</summary>
        public event Action<string> RequestLogged;

        public static int FreePort()
        {
            TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
            Probe.Start();
            int iPort = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            return iPort;
        }

        public void Dispose()
        {
            if (m_bStopped)
            {
                return;
            }
            m_bStopped = true;
            try
            {
                m_Listener.Stop();
                m_Listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            m_Thread.Join(2000);
        }

        private void Listen()
        {
            while (!m_bStopped)
            {
                HttpListenerContext Context;
                try
                {
                    Context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    if (m_bStopped || !m_Listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(Context));
            }
        }

        private void Handle(HttpListenerContext Context)
        {
            HttpListenerRequest Request = Context.Request;
            HttpListenerResponse Response = Context.Response;
            try
            {
                try
                {
                    Dispatch(Request, Response);
                }
                catch (ObtatroException e)
                {
                    SendError(Response, e.Status, e.Message);
                }
                catch (Exception e)
                {
                    SendError(Response, 500, e.GetType().Name + ": " + e.Message);
                }
                Action<string> Log = RequestLogged;
                if (Log != null)
                {
                    Log(Request.HttpMethod + " " + Request.RawUrl + " -> " + Response.StatusCode.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception)
            {
                // The connection went away (or the server stopped) while answering.
            }
            finally
            {
                try
                {
                    Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Dispatch(HttpListenerRequest Request, HttpListenerResponse Response)
        {
            string StrRaw = Request.RawUrl ?? "/";
            int iQuery = StrRaw.IndexOf('?');
            string StrUrlPath = Uri.UnescapeDataString(iQuery < 0 ? StrRaw : StrRaw.Substring(0, iQuery));
            Dictionary<string, string> Query = ParseQuery(iQuery < 0 ? string.Empty : StrRaw.Substring(iQuery + 1));

            if (StrUrlPath.StartsWith(HomePath, StringComparison.Ordinal))
            {
                SendHomeFile(Response, StrUrlPath.Substring(HomePath.Length));
                return;
            }
            if (StrUrlPath != QueryPath && StrUrlPath != "/obtatro")
            {
                throw new ObtatroException(404, "Not found: " + StrUrlPath);
            }

            string StrCmd;
            Query.TryGetValue("cmd", out StrCmd);
            string StrPath;
            Query.TryGetValue("path", out StrPath);
            StrPath = CleanPath(StrPath);

            switch (StrCmd)
            {
                case "list":
                    string StrOnlyFolders;
                    Query.TryGetValue("onlyfolders", out StrOnlyFolders);
                    SendList(Response, StrPath, StrOnlyFolders == "1");
                    break;
                case "create-folder":
                    CreateFolder(StrPath);
                    SendOk(Response);
                    break;
                case "close-connections":
                    SendOk(Response);
                    break;
                case "delete":
                    RequirePost(Request);
                    Delete(Request);
                    SendOk(Response);
                    break;
                case "upload":
                    RequirePost(Request);
                    Upload(Request, StrPath, GetLong(Query, "p", 0));
                    SendOk(Response);
                    break;
                case "download":
                    SendDownload(Response, StrPath, GetLong(Query, "p", 0), GetLong(Query, "s", long.MaxValue));
                    break;
                default:
                    throw new ObtatroException(400, "Unknown command: " + (StrCmd ?? "(none)"));
            }
        }

        private void SendList(HttpListenerResponse Response, string StrPath, bool bOnlyFolders)
        {
            string StrFull = Resolve(StrPath);
            if (!Directory.Exists(StrFull))
            {
                throw new ObtatroException(404, "Folder not found: " + StrPath);
            }
            FileSystemInfo[] Entries = new DirectoryInfo(StrFull).GetFileSystemInfos();
            Array.Sort(Entries, (a, b) => string.CompareOrdinal(a.Name, b.Name));

            XElement Root = new XElement("ObtatroResponse", new XAttribute("CurrentPath", StrPath));
            foreach (FileSystemInfo Entry in Entries)
            {
                bool bFolder = Entry is DirectoryInfo;
                if (bOnlyFolders && !bFolder)
                {
                    continue;
                }
                long iSize = bFolder ? 0 : ((FileInfo)Entry).Length;
                long iTime = new DateTimeOffset(Entry.LastWriteTimeUtc).ToUnixTimeSeconds();
                Root.Add(new XElement("Item",
                    new XAttribute("Name", Entry.Name),
                    new XAttribute("Size", iSize.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("Type", bFolder ? "1" : "0"),
                    new XAttribute("Timestamp", iTime.ToString(CultureInfo.InvariantCulture))));
            }
            Send(Response, 200, XmlType, Utf8.GetBytes(Root.ToString(SaveOptions.DisableFormatting)));
        }

        private void CreateFolder(string StrPath)
        {
            string StrFull = Resolve(StrPath);
            if (File.Exists(StrFull))
            {
                throw new ObtatroException(409, "A file with that name already exists: " + StrPath);
            }
            Directory.CreateDirectory(StrFull);
        }

        private void Delete(HttpListenerRequest Request)
        {
            XDocument Doc;
            try
            {
                Doc = XDocument.Load(Request.InputStream);
            }
            catch (Exception e)
            {
                throw new ObtatroException(400, "Bad delete request: " + e.Message);
            }
            XElement Root = Doc.Root;
            string StrPath = CleanPath((string)Root.Attribute("Path"));
            if (!Directory.Exists(Resolve(StrPath)))
            {
                throw new ObtatroException(404, "Folder not found: " + StrPath);
            }

            List<string> Missing = new List<string>();
            foreach (XElement Item in Root.Elements("Item"))
            {
                string StrName = (string)Item.Attribute("Name") ?? string.Empty;
                string StrItemPath = CleanPath(StrPath.Length == 0 ? StrName : StrPath + "/" + StrName);
                if (StrName.Length == 0 || StrItemPath == StrPath)
                {
                    throw new ObtatroException(400, "Bad item name: '" + StrName + "'");
                }
                string StrFull = Resolve(StrItemPath);
                if (Directory.Exists(StrFull))
                {
                    Directory.Delete(StrFull, true);
                }
                else if (File.Exists(StrFull))
                {
                    File.Delete(StrFull);
                }
                else
                {
                    Missing.Add(StrItemPath);
                }
            }
            if (Missing.Count > 0)
            {
                throw new ObtatroException(404, "Not found: " + string.Join(", ", Missing));
            }
        }

        private void Upload(HttpListenerRequest Request, string StrPath, long iOffset)
        {
            string StrFull = Resolve(StrPath);
            if (Directory.Exists(StrFull))
            {
                throw new ObtatroException(409, "A folder with that name already exists: " + StrPath);
            }
            if (!Directory.Exists(Path.GetDirectoryName(StrFull)))
            {
                throw new ObtatroException(404, "Folder not found: " + ParentOf(StrPath));
            }
            long iLength = File.Exists(StrFull) ? new FileInfo(StrFull).Length : 0;
            if (iOffset > iLength)
            {
                throw new ObtatroException(416, "Offset " + iOffset.ToString(CultureInfo.InvariantCulture) + " is past the end of " + StrPath
                    + " (length " + iLength.ToString(CultureInfo.InvariantCulture) + ")");
            }
            using (FileStream File_dst = new FileStream(StrFull, iOffset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                File_dst.Seek(iOffset, SeekOrigin.Begin);
                Request.InputStream.CopyTo(File_dst);
            }
        }

        private void SendDownload(HttpListenerResponse Response, string StrPath, long iOffset, long iSize)
        {
            string StrFull = Resolve(StrPath);
            if (!File.Exists(StrFull))
            {
                throw new ObtatroException(404, "File not found: " + StrPath);
            }
            using (FileStream File_src = new FileStream(StrFull, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long iCount = Math.Max(0, Math.Min(iSize, File_src.Length - iOffset));
                if (iCount > 0)
                {
                    File_src.Seek(iOffset, SeekOrigin.Begin);
                }
                SendStream(Response, "application/octet-stream", File_src, iCount);
            }
        }

        private void SendHomeFile(HttpListenerResponse Response, string StrPath)
        {
            StrPath = CleanPath(StrPath);
            string StrFull = Resolve(StrPath);
            if (!File.Exists(StrFull))
            {
                throw new ObtatroException(404, "File not found: " + StrPath);
            }
            using (FileStream File_src = new FileStream(StrFull, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                SendStream(Response, ContentTypeOf(StrFull), File_src, File_src.Length);
            }
        }

        private static string ContentTypeOf(string StrFile)
        {
            switch (Path.GetExtension(StrFile).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".htm":
                case ".html":
                    return "text/html";
                case ".txt":
                    return "text/plain";
                case ".mp3":
                    return "audio/mpeg";
                case ".wav":
                    return "audio/wav";
                case ".mp4":
                    return "video/mp4";
                default:
                    return "application/octet-stream";
            }
        }

        // "/"-separated, no leading or trailing "/"; "\" counts as "/" too. Null means the root ("").
        private static string CleanPath(string StrPath)
        {
            return (StrPath ?? string.Empty).Replace('\\', '/').Trim('/');
        }

        private static string ParentOf(string StrPath)
        {
            int iPos = StrPath.LastIndexOf('/');
            return iPos < 0 ? string.Empty : StrPath.Substring(0, iPos);
        }

        // The full local path of P inside Folder; 403 for anything that would leave Folder.
        private string Resolve(string StrPath)
        {
            string[] Parts = StrPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (string StrPart in Parts)
            {
                if (StrPart == ".." || StrPart == ".")
                {
                    throw new ObtatroException(403, "Access denied: " + StrPath);
                }
            }
            string StrFull = Path.GetFullPath(Path.Combine(Folder, Path.Combine(Parts)));
            string StrRoot = Folder.TrimEnd(Path.DirectorySeparatorChar);
            if (StrFull != StrRoot && !StrFull.StartsWith(StrRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ObtatroException(403, "Access denied: " + StrPath);
            }
            return StrFull;
        }

        private static Dictionary<string, string> ParseQuery(string StrQuery)
        {
            Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string StrPair in StrQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int iEq = StrPair.IndexOf('=');
                string StrKey = Uri.UnescapeDataString(iEq < 0 ? StrPair : StrPair.Substring(0, iEq));
                string StrValue = iEq < 0 ? string.Empty : Uri.UnescapeDataString(StrPair.Substring(iEq + 1));
                Query[StrKey] = StrValue;
            }
            return Query;
        }

        private static long GetLong(Dictionary<string, string> Query, string StrKey, long iDefault)
        {
            string StrValue;
            if (!Query.TryGetValue(StrKey, out StrValue) || StrValue.Length == 0)
            {
                return iDefault;
            }
            long iValue;
            if (!long.TryParse(StrValue, NumberStyles.None, CultureInfo.InvariantCulture, out iValue))
            {
                throw new ObtatroException(400, "Bad number for '" + StrKey + "': " + StrValue);
            }
            return iValue;
        }

        private static void RequirePost(HttpListenerRequest Request)
        {
            if (Request.HttpMethod != "POST")
            {
                throw new ObtatroException(405, "This command needs POST");
            }
        }

        private static void SendOk(HttpListenerResponse Response)
        {
            Send(Response, 200, XmlType, Utf8.GetBytes("<ObtatroResponse/>"));
        }

        private static void SendError(HttpListenerResponse Response, int iStatus, string StrMsg)
        {
            XElement Root = new XElement("ObtatroResponse", new XAttribute("StatusMsg", StrMsg));
            Send(Response, iStatus, XmlType, Utf8.GetBytes(Root.ToString(SaveOptions.DisableFormatting)));
        }

        private static void Send(HttpListenerResponse Response, int iStatus, string StrType, byte[] Body)
        {
            Response.StatusCode = iStatus;
            Response.ContentType = StrType;
            Response.ContentLength64 = Body.Length;
            Response.OutputStream.Write(Body, 0, Body.Length);
            Response.OutputStream.Close();
        }

        private static void SendStream(HttpListenerResponse Response, string StrType, Stream Source, long iCount)
        {
            Response.StatusCode = 200;
            Response.ContentType = StrType;
            Response.ContentLength64 = iCount;
            byte[] Buffer = new byte[81920];
            while (iCount > 0)
            {
                int iRead = Source.Read(Buffer, 0, (int)Math.Min(Buffer.Length, iCount));
                if (iRead <= 0)
                {
                    break;
                }
                Response.OutputStream.Write(Buffer, 0, iRead);
                iCount -= iRead;
            }
            Response.OutputStream.Close();
        }

        private sealed class ObtatroException : Exception
        {
            public ObtatroException(int iStatus, string StrMsg)
                : base(StrMsg)
            {
                Status = iStatus;
            }

            public int Status { get; }
        }
    }
}
