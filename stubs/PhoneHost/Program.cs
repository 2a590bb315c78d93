// The example host: stands in for the phone that runs the app. It launches VelroZa in the Windows Phone
// stand-in (stubs/WindowsPhone) and takes typed input, one command a line, printing the screen after each.
//
//   dotnet run --project stubs/PhoneHost [-- FOLDER]
//
// FOLDER, when given, is copied into the app's isolated storage folder "data" first (as the SDK's isolated
// storage tool puts files on a phone). The host prints where the app's isolated storage lies on this machine.
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using WindowsPhone;

internal static class Program
{
    private const string Help = "commands: screen | tap NAME [INDEX] [right] | hold NAME INDEX | swipe NAME DX | gesture NAME EVENT [ARGS] | click NAME"
        + " | appbar N | menu N | type NAME TEXT | select NAME INDEX | back | answer ok|cancel | photo FILE | deactivate | activate"
        + " | lock | unlock | wait MS | quit";

    private static int Main(string[] args)
    {
        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
        {
            if (args.Length > 0) CopyIn(store, args[0], "data");
            PropertyInfo root = typeof(IsolatedStorageFile).GetProperty("RootDirectory", BindingFlags.Instance | BindingFlags.NonPublic);
            Console.WriteLine("isolated storage: " + (root != null ? root.GetValue(store) : "?"));
        }
        Console.WriteLine(Help);
        using (Emulator phone = Emulator.Launch(() => new VelroZa.App()))
        {
            Console.Write(phone.Screen());
            string line;
            while (!phone.IsClosed && (line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                Console.WriteLine("> " + line.Trim());
                try { Run(phone, w, line.Trim()); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
                Console.Write(phone.Screen());
            }
        }
        return 0;
    }

    private static void Run(Emulator phone, string[] w, string line)
    {
        Func<int, int> n = i => int.Parse(w[i], CultureInfo.InvariantCulture);
        Func<int, double> d = i => double.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w[0])
        {
            case "screen": break;
            case "tap": phone.Tap(w[1], w.Length > 2 && w[2] != "right" ? n(2) : -1, w.Last() == "right"); break;
            case "hold": phone.Hold(w[1], w.Length > 2 ? n(2) : -1); break;
            case "swipe": phone.Swipe(w[1], d(2)); break;
            case "gesture": phone.Gesture(w[1], w[2], w.Skip(3).Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray()); break;
            case "click": phone.Click(w[1]); break;
            case "appbar": phone.AppBar(n(1)); break;
            case "menu": phone.Menu(n(1)); break;
            case "type": phone.Type(w[1], w.Length > 2 ? line.Substring(line.IndexOf(w[1], 4, StringComparison.Ordinal) + w[1].Length).Trim() : ""); break;
            case "select": phone.Select(w[1], n(2)); break;
            case "back": phone.Back(); break;
            case "answer": Emulator.Answer(w[1] == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK); break;
            case "photo": phone.GivePhoto(w[1]); break;
            case "deactivate": phone.Deactivate(); break;
            case "activate": phone.Activate(); break;
            case "lock": phone.Lock(); break;
            case "unlock": phone.Unlock(); break;
            case "wait": phone.Wait(n(1)); break;
            default: Console.WriteLine(Help); break;
        }
    }

    private static void CopyIn(IsolatedStorageFile store, string from, string to)
    {
        if (!store.DirectoryExists(to)) store.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            using (Stream src = File.OpenRead(file), dst = store.CreateFile(to + "/" + Path.GetFileName(file)))
                src.CopyTo(dst);
        foreach (string dir in Directory.GetDirectories(from)) CopyIn(store, dir, to + "/" + Path.GetFileName(dir));
    }
}
