using Xunit;

namespace VelroZa.Tests
{
    public class LocalFolderTests : PhoneTest
    {
        [Fact]
        public void StartShowsTheDataFolder()
        {
            Put("data/a.txt", "hello");
            Put("data/b.jpg", "123");
            Put("data/sub/");
            Launch();
            string screen = Screen;
            // Files are listed by name without the extension, then size in bytes and the
            // upper-cased extension.
            Assert.Contains("0: a | 5 Bytes • TXT", screen);
            Assert.Contains("1: b | 3 Bytes • JPG", screen);
            Assert.Contains("剩余", screen);
            Assert.Contains("TRIAL MODE • 5 days left", screen);
            // The buy button is there only in trial mode.
            Assert.Contains("appbar: [0] 刷新  [1] 上传  [2] 远程  [3] 购买", screen);
            // Swiping left shows the subfolder list.
            Phone.Swipe("FileListBox", -300);
            Assert.Equal("  0: sub", Items("SubfolderListBox"));
        }

        [Fact]
        public void BrowseSubfoldersSiblingsAndParents()
        {
            Put("data/s1/deep/x.txt", "x");
            Put("data/s2/y.txt", "y");
            Launch();
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0);
            Phone.Swipe("FileListBox", -300);
            Phone.Tap("SubfolderListBox", 0);
            Assert.Contains("PathInfoText_PREV: *首页   » s1 »", Screen);
            Assert.Equal("  0: x | 1 Bytes • TXT", Items("FileListBox"));

            Phone.Tap("PathInfoText_PREV", right: true);      // the "s1" part of the path
            Assert.Contains("PathInfoText_CURRENT: s1", Screen);
            Phone.Tap("PathInfoText_CURRENT");                 // the sibling folders
            Assert.Equal("  0: s1\n  1: s2", Items("FolderListBox"));
            Phone.Select("FolderListBox", 1);
            Assert.Equal("  0: y | 1 Bytes • TXT", Items("FileListBox"));

            // Added after launch: the list is unchanged until the refresh below.
            Put("data/s2/z.txt", "zz");
            Phone.AppBar(0);                                    // refresh
            Assert.Equal("  0: y | 1 Bytes • TXT\n  1: z | 2 Bytes • TXT", Items("FileListBox"));
            Phone.Swipe("FileListBox", 300);                   // to the parent
            Assert.Contains("PathInfoText_CURRENT: *首页", Screen);
        }

        [Fact]
        public void CreateFolder()
        {
            Launch();
            Phone.Swipe("FileListBox", -300);
            Phone.AppBar(1);
            Phone.Type("InputTextBox", "new");
            Phone.Click("CommitButton");
            Assert.Equal("  0: new", Items("SubfolderListBox"));
            Assert.True(FolderExists("data/new"));
        }

        [Fact]
        public void FolderNamesAreChecked()
        {
            Launch();
            Phone.Swipe("FileListBox", -300);
            Phone.AppBar(1);
            // An empty name is refused with a message box.
            Phone.Click("CommitButton");
            Assert.Contains("文件夹    名称不能为空。", Output.ToString());
            Phone.AppBar(1);
            // The colon is one of the characters refused in names; no folder is made, as the empty
            // list shows.
            Phone.Type("InputTextBox", "a:b");
            Phone.Click("CommitButton");
            Assert.Contains("名称不能包含任何下列字符", Output.ToString());
            Assert.Equal("", Items("SubfolderListBox"));
            Phone.AppBar(1);
            Phone.Tap("OverlayPanel");                         // outside the dialog: it closes
            Assert.DoesNotContain("InputTextBox", Screen);
        }

        [Fact]
        public void SelectFilesAndAll()
        {
            Put("data/a.txt", "12345");
            Put("data/b.txt", "123");
            Launch();
            Phone.Tap("FileListBox", 0);
            // Only a.txt is selected: 5 bytes.
            Assert.Contains("FileSysInfo: 选择       5 BYTES / 剩余", Screen);
            // Menu 0 toggles: with a selection it clears it, otherwise it selects all.
            Phone.Menu(0);                                      // unselect all
            Assert.DoesNotContain("选择", Screen);
            Phone.Menu(0);                                      // select all
            // Both files: 5 + 3 = 8 bytes.
            Assert.Contains("FileSysInfo: 选择       8 BYTES / 剩余", Screen);
        }

        [Fact]
        public void CopyAndMoveFiles()
        {
            Put("data/a.txt", "aaa");
            Put("data/b.txt", "bb");
            Put("data/sub/");
            Launch();
            Phone.Tap("FileListBox", 0, right: true);          // a's context menu: copy
            Phone.Select("MenuListBox", 0);
            Phone.Tap("SubfolderListPicker");
            // The picker offers the root and each subfolder; index 1 is sub.
            Assert.Equal("  0: * *首页\n  1: *首页   » sub", Items("SubfolderListPicker"));
            Phone.Tap("SubfolderListPicker", 1);
            Phone.Click("CommitButton");
            // Copies run off the UI thread, so the test waits for the completion message.
            Until(() => Output.ToString().Contains("[复制] 完成。"));
            Assert.Equal("aaa", Read("data/sub/a.txt"));

            Phone.Menu(0);                                      // select all, then move
            Phone.Menu(2);
            Phone.Select("SubfolderListPicker", 1);
            Phone.Click("CommitButton");
            Until(() => Output.ToString().Contains("[移动] 完成。"));
            // A move leaves nothing at the source.
            Assert.Null(Read("data/a.txt"));
            Assert.Equal("bb", Read("data/sub/b.txt"));
        }

        [Fact]
        public void CopyNeedsSelectionAndAnotherFolder()
        {
            Put("data/a.txt", "aaa");
            Launch();
            Phone.Menu(1);
            Assert.Contains("未选取任何项目。", Output.ToString());
            Assert.DoesNotContain("SubfolderListPicker", Screen);
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 0);
            // The picker starts on the current folder, so committing at once targets the source
            // folder itself.
            Phone.Click("CommitButton");                        // the same folder
            Assert.Contains("原和目标路径不能相同。", Output.ToString());
            Assert.Equal("aaa", Read("data/a.txt"));
        }

        [Fact]
        public void RenameFile()
        {
            Put("data/a.txt", "aaa");
            Put("data/b.txt", "bbb");
            Launch();
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 2);
            Assert.Contains("InputTextBox: [a.txt]", Screen);
            Phone.Click("CommitButton");                        // the same name
            Assert.Contains("文件名已存在，不能重复。", Output.ToString());
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 2);
            Phone.Type("InputTextBox", "b.txt");                // another file's name
            Phone.Click("CommitButton");
            // Three parts after the split means the message was shown twice: once for the same
            // name, once for b.txt.
            Until(() => Output.ToString().Split("文件名已存在").Length == 3);
            Assert.Equal("bbb", Read("data/b.txt"));
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 2);
            Phone.Type("InputTextBox", "c.txt");
            Phone.Click("CommitButton");
            // The renamed file now sorts after b.
            Until(() => Items("FileListBox") == "  0: b | 3 Bytes • TXT\n  1: c | 3 Bytes • TXT");
            Assert.Equal("aaa", Read("data/c.txt"));
            Assert.Null(Read("data/a.txt"));
        }

        [Fact]
        public void DeleteAfterConfirmation()
        {
            Put("data/a.txt", "a");
            Put("data/b.txt", "b");
            Put("data/c.txt", "c");
            Put("data/sub/d.txt", "d");
            Launch();
            // Only the first confirmation is cancelled; the second delete below goes through.
            WindowsPhone.Emulator.Answer(System.Windows.MessageBoxResult.Cancel);
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 3);
            Assert.Equal("a", Read("data/a.txt"));
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 3);
            Assert.Null(Read("data/a.txt"));

            Phone.Menu(0);                                      // the selected files
            Phone.Menu(3);
            Assert.Null(Read("data/b.txt"));
            Assert.Null(Read("data/c.txt"));

            Phone.Swipe("FileListBox", -300);                  // a folder with its content
            Phone.Tap("SubfolderListBox", 0, right: true);
            // In a folder's context menu delete is at index 1, and it removes the folder with its
            // content.
            Phone.Select("MenuListBox", 1);
            Assert.False(FolderExists("data/sub"));
            Assert.Equal("", Items("SubfolderListBox"));
        }
    }
}
