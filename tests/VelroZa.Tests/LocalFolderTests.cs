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
            Assert.Contains("0: a | 5 Bytes • TXT", screen);
            Assert.Contains("1: b | 3 Bytes • JPG", screen);
            Assert.Contains("剩余", screen);
            Assert.Contains("TRIAL MODE • 5 days left", screen);
            Assert.Contains("appbar: [0] 刷新  [1] 上传  [2] 远程  [3] 购买", screen);
            Phone.Swipe("FileListBox", -300);
            Assert.Contains("SubfolderListBox: \n  0: sub", Screen.Replace("\r", ""));
        }
    }
}
