using System.IO;
using System.IO.IsolatedStorage;
using Xunit;

namespace VelroZa.Tests
{
    public class ViewerTests : PhoneTest
    {
        // The app's own placeholder art: a 48x48 PNG and a 64x64 JPEG.
        private static byte[] Resource(string name)
        {
            using (Stream s = typeof(App).Assembly.GetManifestResourceStream(name))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// PNG 48x48, JPEG 64x64; the viewer tests check these sizes.
        /// </summary>
        private static readonly byte[] Png = Resource("Images/player.play.png");
        private static readonly byte[] Jpg = Resource("Images/player.audio.image.jpg");

        private static void PutBytes(string path, byte[] data)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream s = store.CreateFile(path)) s.Write(data, 0, data.Length);
        }

        // A silent WAV: 8000 16-bit mono samples a second.
        private static byte[] Wav(double seconds)
        {
            // Two bytes a sample: Wav(4) holds 8000 × 4 × 2 = 64000 data bytes.
            int size = 2 * (int)(8000 * seconds);
            var ms = new MemoryStream();
            // ASCII writes each header char as one byte.
            var w = new BinaryWriter(ms, System.Text.Encoding.ASCII);
            // The RIFF size counts the 36 header bytes after it plus the data.
            w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVEfmt ".ToCharArray());
            // PCM mono at 8000 Hz: 16000 bytes a second, 2 bytes a block, 16 bits a sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(size); w.Write(new byte[size]);
            return ms.ToArray();
        }

        private void Open(int index)
        {
            Phone.Tap("FileListBox", index, right: true);
            Phone.Select("MoreMenuListBox", 1);
        }

        [Fact]
        public void OpenLocalFileByKind()
        {
            // PutBytes creates no folders, so data must exist first.
            Put("data/");
            PutBytes("data/a.png", Png);
            Put("data/b.mp3", "mp3 data");
            Put("data/c.html", "<p>page c</p>");
            Put("data/d.docx", "doc");
            Launch();
            Open(0);
            Assert.Contains("== ImageViewerPage", Screen);
            Assert.Contains("ImageViewer: image 48x48", Screen);
            Phone.Back();
            Open(1);
            Assert.Contains("MediaPlayer: media Playing", Screen);
            Phone.Back();
            Open(2);
            Assert.Contains("WebViewer: data/c.html\n  page c", Screen.Replace("\r", ""));
            Phone.Back();
            Open(3);
            // Other kinds can't be opened from the phone's own storage; the app stays on the
            // folder.
            Assert.Contains("手机不支持存储本地文件与其他程序", Output.ToString());
            Assert.Contains("== LocalFolderViewPage", Screen);
        }

        [Fact]
        public void OpenRemoteFiles()
        {
            StartServer();
            File.WriteAllBytes(Pc("a.png"), Png);
            PutPc("b.mp3", "mp3 data");
            PutPc("c#.txt", "text c");
            PutPc("d.docx", "doc");
            Launch();
            OpenRemote();
            string home = "http://127.0.0.1:" + Server.Port + "/obtatro/home/";
            Phone.Tap("FileListBox", 0, right: true);
            Phone.Select("MenuListBox", 1);
            Assert.Contains("ImageViewer: image 48x48", Screen);
            Phone.Back();
            Phone.Tap("FileListBox", 1, right: true);
            Phone.Select("MenuListBox", 1);
            Assert.Contains("MediaPlayer: media Playing", Screen);
            Phone.Back();
            Phone.Tap("FileListBox", 2, right: true);
            Phone.Select("MenuListBox", 1);
            // The '#' is escaped as %23 in the file's address.
            Assert.Contains("WebViewer: " + home + "c%23.txt\n  text c", Screen.Replace("\r", ""));
            Phone.Back();
            Phone.Tap("FileListBox", 0, right: true);           // "Web浏览器"
            Phone.Select("MenuListBox", 2);
            Assert.Contains("WebBrowserTask: " + home + "a.png", Output.ToString());
            Phone.Tap("FileListBox", 3, right: true);           // an office document
            Phone.Select("MenuListBox", 1);
            // An office document goes to the browser from the same menu entry the viewers use.
            Assert.Contains("WebBrowserTask: " + home + "d.docx", Output.ToString());
        }

        [Fact]
        public void ImageViewerPagesTapsAndGestures()
        {
            Put("data/");
            PutBytes("data/a.png", Png);
            PutBytes("data/b.jpg", Jpg);
            Launch();
            Open(0);
            // Centred in a 480x800 area: (480 − 48) / 2 = 216, (800 − 48) / 2 = 376. The 64x64
            // one: 208, 368.
            Assert.Contains("image 48x48 scale 1 at 216,376", Screen);
            Phone.AppBar(0);
            // The first file has no previous image.
            Assert.Contains("Previous image file not found.", Output.ToString());
            Phone.AppBar(2);
            Assert.Contains("FileNameTextBlock: b", Screen);
            Assert.Contains("image 64x64 scale 1 at 208,368", Screen);

            Phone.Gesture("ImageViewer", "PinchStarted");
            Phone.Gesture("ImageViewer", "PinchDelta", 2);
            Phone.Gesture("ImageViewer", "DragDelta", -30, -40);
            // The pinch keeps the offset; the drag moves it: 208 − 30 = 178, 368 − 40 = 328.
            Assert.Contains("image 64x64 scale 2 at 178,328", Screen);
            Phone.Gesture("ImageViewer", "Flick", -500, 0);
            // A −500 flick moves it 100 to the left: 178 − 100 = 78.
            Assert.Contains("image 64x64 scale 2 at 78,328", Screen);
            Phone.AppBar(1);                                    // auto size
            // Auto size goes back to scale 1 and the centred position.
            Assert.Contains("image 64x64 scale 1 at 208,368", Screen);

            Phone.Tap("LayoutRoot");                            // hides the bars
            Assert.DoesNotContain("appbar:", Screen);
            Assert.DoesNotContain("FileNameTextBlock", Screen);
            Phone.Tap("LayoutRoot");
            Assert.Contains("appbar: [0] prev", Screen);
        }

        [Fact]
        public void NotAnImageClosesTheViewer()
        {
            Put("data/a.png", "not an image");
            Launch();
            Open(0);
            Assert.Contains("[a] Invalid (unrecognized or unsupported) image format.", Output.ToString());
            Assert.Contains("== LocalFolderViewPage", Screen);
        }

        [Fact]
        public void MediaPlayerPlayPauseAndFiles()
        {
            Put("data/a.mp3", "aaa");
            PutBytes("data/b.wav", Wav(4));
            Put("data/c.txt", "c");
            Launch();
            Open(0);
            // Playback starts on opening, so the button offers pause.
            Assert.Contains("Button_MediaPlay: (player.pause.png)", Screen);
            Phone.Click("Button_MediaPlay");
            Assert.Contains("TextBlock_CurrentState: PAUSED", Screen);
            Assert.Contains("Button_MediaPlay: (player.play.png)", Screen);
            Phone.Tap("TextBlock_MediaName");                   // the name plays too
            Assert.Contains("TextBlock_CurrentState: PLAYING", Screen);

            Phone.Click("Button_MediaNext");
            Assert.Contains("TextBlock_MediaName: b", Screen);
            Phone.Click("Button_MediaNext");
            // b is the last media file; c.txt doesn't count.
            Assert.Contains("未找到下一个媒体文件。", Output.ToString());
            Phone.Click("Button_MediaPrev");
            Phone.Click("Button_MediaPrev");
            // Going back from a, the first media file.
            Assert.Contains("未找到以前的媒体文件。", Output.ToString());
            Assert.Contains("TextBlock_MediaName: a", Screen);

            Phone.Click("Button_MediaNext");                    // a WAV has a length: seeking
            Assert.Contains("TextBlock_TotalTime: 00:04", Screen);
            double width = Phone.Find("Border_PlayPositionBase").ActualWidth;
            // From the middle to 5/8 of the bar: 5/8 × 4 s = 2.5 s, shown as 00:02, and the bar
            // fills 0.625 of the width.
            Phone.Swipe("Border_PlayPositionBase", width / 8);  // from the middle to 5/8: 2.5 s
            Assert.Contains("TextBlock_CurrentState: 00:02", Screen);
            Assert.InRange(Phone.Find("Border_CurrentPlayPosition").Width, width * 0.62, width * 0.64);
        }

        [Fact]
        public void MediaPlayerPlaysTheNextFileAtTheEnd()
        {
            Put("data/b.mp3", "bbb");
            PutBytes("data/a.wav", Wav(0.3));
            Launch();
            Open(0);
            // The 0.3 s WAV ends quickly and the player goes on to the next media file by itself.
            Until(() => Screen.Contains("TextBlock_MediaName: b"));
            Assert.Contains("MediaPlayer: media Playing", Screen);
        }

        [Fact]
        public void UnreadableMediaClosesThePlayer()
        {
            // An empty file can't be played and closes the player.
            Put("data/a.mp3", "");
            Launch();
            Open(0);
            Assert.Contains("无效（未确认或不支持）的格式", Output.ToString());
            Assert.Contains("== LocalFolderViewPage", Screen);
        }

        [Fact]
        public void WebViewerShowsPageAndOpensLinksOutside()
        {
            Put("data/page.html", "<h1>Hello page</h1><a href=\"http://example.com/x\">out</a><a href=\"other.html\">in</a>");
            Put("data/other.html", "<p>other page</p>");
            Launch();
            Open(1);
            Assert.Contains("WebViewer: data/page.html\n  Hello page out in", Screen.Replace("\r", ""));
            // Link 0 leaves the app for the browser; link 1 stays in the viewer.
            Phone.Tap("WebViewer", 0);
            Assert.Contains("WebBrowserTask: http://example.com/x", Output.ToString());
            Assert.Contains("WebViewer: data/page.html", Screen);
            Phone.Tap("WebViewer", 1);
            Assert.Contains("WebViewer: data/other.html\n  other page", Screen.Replace("\r", ""));
        }
    }
}
