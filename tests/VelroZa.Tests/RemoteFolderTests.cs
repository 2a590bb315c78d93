using System.IO;
using System.Windows;
using WindowsPhone;
using Xunit;

namespace VelroZa.Tests
{
    public class RemoteFolderTests : PhoneTest
    {
        [Fact]
        public void OpenRemoteFolderAndRecentConnection()
        {
            StartServer();
            PutPc("one.txt", "pc file");
            PutPc("Docs/");
            Launch();
            OpenRemote();
            Assert.Contains("== RemoteFolderViewPage", Screen);
            Assert.Contains("FolderAccentLabel: 127.0.0.1", Screen);
            // Remote entries carry more after the type, which this leaves unchecked.
            Assert.StartsWith("  0: one | 7 Bytes • TXT • ", Items("FileListBox"));

            Phone.AppBar(2);                                    // back to the phone's folder
            Phone.Menu(4);                                      // set the remote computer
            // The last connection is remembered and offered again.
            Assert.Contains("RecentConnListPickerBox: < 127.0.0.1:" + Server.Port + " >", Screen);
            Assert.Contains("PortNumberTextBox: [" + Server.Port + "]", Screen);
        }

        [Fact]
        public void RemoteComputerErrors()
        {
            StartServer();
            Launch();
            Phone.AppBar(2);
            // An address of blanks is refused and the app stays on the local page.
            Phone.Type("NetworkAddrTextBox", "  ");
            Phone.Click("CommitButton");
            Assert.Contains("无效的远程计算机的地址。", Output.ToString());
            Assert.Contains("== LocalFolderViewPage", Screen);

            // With the server gone the connection fails.
            Server.Dispose();                                   // no server answers
            OpenRemote();
            string[] boxes = Output.ToString().Split("MessageBox: ");
            // Three parts: the address message, then one error box for the failed connection,
            // whose text must be longer than just its answer.
            Assert.Equal(3, boxes.Length);
            Assert.True(boxes[2].Trim().Length > " -> OK".Length);
            Assert.Contains("FileListBox: (empty)", Screen);
        }

        [Fact]
        public void BrowseRemoteFoldersAndChangeComputer()
        {
            StartServer();
            // The ampersand, hash and spaces check that names survive the trip to the server.
            PutPc("Docs & #1/d.txt", "d");
            PutPc("Music/m.mp3", "mm");
            Launch();
            OpenRemote();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0);
            Assert.StartsWith("  0: d | 1 Bytes • TXT", Items("FileListBox"));
            Phone.Tap("PathInfoText_CURRENT");
            // Music is index 1, after "Docs & #1".
            Phone.Select("FolderListBox", 1);
            Assert.StartsWith("  0: m | 2 Bytes • MP3", Items("FileListBox"));
            PutPc("Music/n.mp3", "nnn");
            Phone.AppBar(0);
            Assert.Contains("  1: n | 3 Bytes • MP3", Items("FileListBox"));
            Phone.Swipe("FileListBox", 300);
            Assert.Contains("PathInfoText_CURRENT: *首页", Screen);

            // StartServer replaces Server, and Dispose cleans up only the current one, so the
            // first is stopped and deleted here.
            var first = Server;
            StartServer();
            PutPc("other.txt", "o");
            Phone.Menu(3);                                      // change the remote computer
            Phone.Type("PortNumberTextBox", Server.Port.ToString());
            Phone.Click("CommitButton");
            Assert.StartsWith("  0: other | 1 Bytes", Items("FileListBox"));
            first.Dispose();
            Directory.Delete(first.Folder, true);
        }

        [Fact]
        public void MissingRemoteFolderSaysWhy()
        {
            StartServer();
            PutPc("Gone/");
            Launch();
            OpenRemote();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0);
            // Removed after opening, so the refresh meets a folder that no longer exists.
            Directory.Delete(Pc("Gone"));
            Phone.AppBar(0);
            Assert.Contains("MessageBox: Folder not found: Gone", Output.ToString());
        }

        [Fact]
        public void CreateRemoteFolder()
        {
            StartServer();
            Launch();
            OpenRemote();
            Phone.Swipe("FileListBox", -300);
            Phone.AppBar(1);
            Phone.Type("InputTextBox", "New & #2");
            Phone.Click("CommitButton");
            Assert.Equal("  0: New & #2", Items("SubfolderListBox"));
            Assert.True(Directory.Exists(Pc("New & #2")));
        }

        [Fact]
        public void DeleteRemoteItems()
        {
            StartServer();
            PutPc("a.txt", "a");
            PutPc("b.txt", "b");
            PutPc("c.txt", "c");
            PutPc("Sub/x.txt", "x");
            Launch();
            OpenRemote();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 3);
            Assert.False(File.Exists(Pc("a.txt")));

            // Menu 1 toggles on this page.
            Phone.Menu(1);                                      // select all, unselect all, select all
            Phone.Menu(1);
            Assert.DoesNotContain("选择", Screen);
            Phone.Menu(1);
            // b and c are left, one byte each: 2 bytes.
            Assert.Contains("选择       2 BYTES", Screen);
            Phone.Menu(2);
            Assert.False(File.Exists(Pc("b.txt")));
            Assert.False(File.Exists(Pc("c.txt")));

            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0, right: true);
            Phone.Select("MenuListBox", 1);
            Assert.False(Directory.Exists(Pc("Sub")));
            Assert.Equal("", Items("SubfolderListBox"));
        }
    }
}
