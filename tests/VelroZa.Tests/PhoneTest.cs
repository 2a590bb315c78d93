using System;
using System.IO;
using System.IO.IsolatedStorage;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroZa.Tests
{
    // Launches the app in the phone stand-in, as stubs/PhoneHost does, on a fresh isolated storage.
    public abstract class PhoneTest : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        protected Emulator Phone;

        protected PhoneTest()
        {
            // Every test starts on an emptied store; the store and Emulator.Output are shared,
            // which is why the assembly turns test parallelization off.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) store.Remove();
            Emulator.Output = Output;
        }

        /// <summary>
        /// Kept in Phone so Dispose closes it even when the test fails.
        /// </summary>
        protected Emulator Launch() { return Phone = Emulator.Launch(() => new App()); }

        protected string Screen { get { return Phone.Screen(); } }

        // For work that the app does on its own threads, which the emulator can't see.
        protected void Until(Func<bool> condition)
        {
            // Waits up to 20000 ms; on failure the message holds the screen and the output to show
            // where the app stood.
            Assert.True(Phone.PumpUntil(condition, 20000), Screen + Output);
        }

        // A file or folder (path ending in '/') in the app's isolated storage.
        protected static void Put(string path, string text = "")
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // For "data/sub/" this is "data", for "a.txt" it is empty and nothing is created.
                string dir = Path.GetDirectoryName(path.TrimEnd('/'));
                if (!string.IsNullOrEmpty(dir)) store.CreateDirectory(dir);
                if (path.EndsWith("/")) store.CreateDirectory(path);
                else using (var w = new StreamWriter(store.CreateFile(path))) w.Write(text);
            }
        }

        protected static string Read(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Null, not an exception, for a missing file, so tests can assert a deletion.
                if (!store.FileExists(path)) return null;
                using (var r = new StreamReader(store.OpenFile(path, FileMode.Open))) return r.ReadToEnd();
            }
        }

        protected static bool FolderExists(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) return store.DirectoryExists(path);
        }

        // The screen's list items of one list, as "index: texts" lines.
        protected string Items(string list)
        {
            string screen = Screen.Replace("\r", "");
            // Null when the list isn't on screen; "" when it is there with no items.
            int i = screen.IndexOf(list + ":", System.StringComparison.Ordinal);
            if (i < 0) return null;
            var lines = screen.Substring(i).Split('\n');
            // Items are the lines right after the list's own line that start with two spaces.
            return string.Join("\n", System.Linq.Enumerable.TakeWhile(System.Linq.Enumerable.Skip(lines, 1), l => l.StartsWith("  ")));
        }

        // The PC side: the server stand-in over a fresh folder, on a free loopback port.
        protected ObtatroServer.Server Server;

        protected ObtatroServer.Server StartServer()
        {
            // A new folder per server, so tests never see each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "velroza-pc-" + Guid.NewGuid().ToString("N"));
            return Server = new ObtatroServer.Server(folder, ObtatroServer.Server.FreePort());
        }

        protected string Pc(string path) { return Path.Combine(Server.Folder, path); }

        protected void PutPc(string path, string text = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Pc(path.TrimEnd('/'))));
            if (path.EndsWith("/")) Directory.CreateDirectory(Pc(path));
            else File.WriteAllText(Pc(path), text);
        }

        // The local page's "remote" button, then the remote computer's address and port in its popup.
        protected void OpenRemote()
        {
            Phone.AppBar(2);
            EnterRemoteHost();
        }

        protected void EnterRemoteHost()
        {
            Phone.Type("NetworkAddrTextBox", "127.0.0.1");
            Phone.Type("PortNumberTextBox", Server.Port.ToString());
            Phone.Click("CommitButton");
        }

        public void Dispose()
        {
            if (Phone != null) Phone.Dispose();
            // The server is stopped before its folder is deleted with everything in it.
            if (Server != null) { Server.Dispose(); Directory.Delete(Server.Folder, true); }
        }
    }
}
