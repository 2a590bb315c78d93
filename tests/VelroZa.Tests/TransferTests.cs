using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using WindowsPhone;
using Xunit;

namespace VelroZa.Tests
{
    public class TransferTests : PhoneTest
    {
        /// <summary>
        /// 1,500,000 bytes, shown as 1.43 MB (1,500,000 / 1,048,576 ≈ 1.43).
        /// </summary>
        private static readonly byte[] Big = Enumerable.Range(0, 1500000).Select(i => (byte)(i * 7 % 251)).ToArray();

        // The transfer page's session ends when its app bar (the "back" menu) shows.
        private void WaitForSession()
        {
            Until(() => Screen.Contains("menu: [0] 返回"));
        }

        private static byte[] ReadLocal(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.OpenFile(path, FileMode.Open))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        [Fact]
        public void DownloadFileSelectionAndFolder()
        {
            StartServer();
            File.WriteAllBytes(Pc("big.bin"), Big);
            PutPc("a.txt", "aaa");
            PutPc("Docs/Sub & #2/c.txt", "ccc");
            Launch();
            OpenRemote();
            // a.txt sorts first, so big.bin is index 1.
            Phone.Tap("FileListBox", 1, right: true);           // big.bin's context menu: download
            Phone.Select("MenuListBox", 0);
            WaitForSession();
            Assert.Contains("0: big.bin | 100% | DONE • 1.43 MB", Screen);
            Assert.Equal(Big, ReadLocal("data/big.bin"));

            Phone.Back();
            // A plain tap selects; the app bar's second button then transfers the selection.
            Phone.Tap("FileListBox", 0);                        // a.txt selected
            Phone.AppBar(1);
            WaitForSession();
            Assert.Equal("aaa", Read("data/a.txt"));

            Phone.Back();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            WaitForSession();
            // A folder download keeps its subfolder path under data.
            Assert.Equal("ccc", Read("data/Docs/Sub & #2/c.txt"));
        }

        [Fact]
        public void UploadFileSelectionAndFolder()
        {
            StartServer();
            Put("data/a.txt", "aaa");
            Put("data/Pics/Sub & #2/c.txt", "ccc");
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.CreateFile("data/big.bin")) s.Write(Big, 0, Big.Length);
            Launch();
            Phone.Tap("FileListBox", 1, right: true);           // big.bin's context menu: upload
            Phone.Select("MoreMenuListBox", 0);
            EnterRemoteHost();
            WaitForSession();
            Assert.Equal(Big, File.ReadAllBytes(Pc("big.bin")));

            Phone.Back();
            Phone.Tap("FileListBox", 0);
            Phone.AppBar(1);                                    // upload the selected files
            WaitForSession();
            Assert.Equal("aaa", File.ReadAllText(Pc("a.txt")));

            Phone.Back();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            WaitForSession();
            // An upload shows the folder relative to data, and the server gets the same path.
            Assert.Contains("0: c.txt | 100% | DONE • 3 Bytes • Pics/Sub & #2", Screen);
            Assert.Equal("ccc", File.ReadAllText(Pc("Pics/Sub & #2/c.txt")));
        }

        [Fact]
        public void UploadPhotoFromPicturesHub()
        {
            StartServer();
            // Written next to the server folder, not in it, so the only copy in it can come from
            // the upload.
            string photo = Path.Combine(Server.Folder, "..", "velroza-photo&" + Guid.NewGuid().ToString("N") + ".jpg");
            File.WriteAllBytes(photo, Big.Take(5000).ToArray());
            Launch();
            OpenRemote();
            // With no photo given, the chooser reports a cancel.
            Phone.Menu(0);                                      // cancelled: no photo chosen
            Assert.Contains("从图片中心上传已被取消或中止", Output.ToString());
            Phone.GivePhoto(photo);
            Phone.Menu(0);
            WaitForSession();
            Assert.Equal(Big.Take(5000).ToArray(), File.ReadAllBytes(Pc(Path.GetFileName(photo))));
            // No copy of the photo is left under tmp.
            Assert.Null(Read("tmp/" + Path.GetFileName(photo)));
            File.Delete(photo);
        }

        [Fact]
        public void TransferErrors()
        {
            StartServer();
            PutPc("gone.txt", "x");
            Put("data/a.txt", "a");
            Put("data/b.txt", "b");
            Launch();
            OpenRemote();
            Phone.AppBar(1);                                    // nothing selected
            Assert.Contains("没有选中文件", Output.ToString());
            Assert.Contains("== RemoteFolderViewPage", Screen);

            // Deleted after listing, so the download meets a missing file and ends aborted at 0%.
            File.Delete(Pc("gone.txt"));
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            WaitForSession();
            Assert.Contains("MessageBox: File not found: gone.txt", Output.ToString());
            Assert.Contains("0: gone.txt | 0% | ABORTED • 1 Bytes", Screen);

            Phone.Back();
            Phone.AppBar(2);                                    // the phone's folder: select all, upload
            Phone.Menu(0);
            // Deleted after selecting, so b's upload fails with the storage stream's message while
            // a's goes on.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) store.DeleteFile("data/b.txt");
            Phone.AppBar(1);
            WaitForSession();
            Assert.Contains("1: b.txt | 0% | ABORTED", Screen);
            Assert.Contains("MessageBox: Operation not permitted on IsolatedStorageFileStream.", Output.ToString());
        }
    }
}
