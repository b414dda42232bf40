/*
 * Works out a two-digit support channel, stores it in the PRIVEDOR_SUPPORT_CHANNEL environment
 * variable, then takes one of three paths chosen by the arguments. With --verify it resolves the
 * package through QuickPackage and writes a JSON report. With --preview, --tray or --startup it
 * hands control to QuickWindow. Otherwise it resolves the package, starts it with the backend
 * argument and the channel, and waits for it to exit. Exit code 0 means success, 1 means failure
 * and 2 means an argument was not accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

using System.Text.RegularExpressions;

internal static class LauncherMain
{
    [STAThread]
    static int Main(string[] args)
    {
        string baked = "";
        // The channel comes from the first source that yields one: a --channel= argument, the
        // environment variable, the executable's own name, then a sibling client executable. Each
        // later step runs only while the channel is still empty.
        if (string.IsNullOrEmpty(baked))
        {
            foreach (string a in args)
            {
                if (a.StartsWith("--channel="))
                {
                    // Substring(10) drops the ten characters of "--channel=", so "--channel=3"
                    // becomes "03" after trimming and padding; only the first such argument
                    // counts.
                    baked = a.Substring(10).Trim().PadLeft(2, '0');
                    break;
                }
            }
        }

        if (string.IsNullOrEmpty(baked))
        {
            string envChannel = Environment.GetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL");
            if (!string.IsNullOrEmpty(envChannel))
            {
                baked = envChannel.Trim().PadLeft(2, '0');
            }
        }

        if (string.IsNullOrEmpty(baked))
        {
            try
            {
                string selfName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
                // The digits must follow one of the three words, case-insensitively, with any
                // non-digits in between; "Canal-5" yields "05", and "Cliente123" takes only the
                // first two digits, "12".
                Match m = Regex.Match(selfName, @"(Cliente|Canal|Mini)[^\d]*(\d{1,2})", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    baked = m.Groups[2].Value.PadLeft(2, '0');
                }
            }
            catch { }
        }


        if (string.IsNullOrEmpty(baked))
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Checks 01 through 06 in the launcher's directory and takes the lowest number
                // whose executable exists; any exception leaves the channel empty.
                for (int c = 1; c <= 6; c++)
                {
                    string candidate = Path.Combine(baseDir, string.Format("PRIVEDOR-Cliente-Leve-{0:D2}.exe", c));
                    if (File.Exists(candidate))
                    {
                        baked = string.Format("{0:D2}", c);
                        break;
                    }
                }
            }
            catch { }
        }


        if (!string.IsNullOrEmpty(baked))
        {
            // Later reads of this variable in the process, such as in QuickWindow's Progress and
            // Begin, see the resolved channel.
            Environment.SetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL", baked);
        }

        // In verify mode args[1] is the report file, and an optional third --channel= argument
        // overrides the resolved channel. The download cache becomes a quick-cache folder beside
        // the report.
        if (args.Length >= 2 && args[0] == "--verify")
        {
            try
            {
                if (args.Length >= 3 && args[2].StartsWith("--channel="))
                {
                    Environment.SetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL", args[2].Substring(10).Trim().PadLeft(2, '0'));
                }

                Environment.SetEnvironmentVariable("PRIVEDOR_QUICK_CACHE", Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "quick-cache"));
                string cached = QuickPackage.Resolve(System.Threading.CancellationToken.None, null);
                // The path is JSON-escaped by doubling backslashes and escaping quotes, so
                // C:\a\b.exe is written as C:\\a\\b.exe; the file is UTF-8 without a byte order
                // mark.
                string report = "{\"ok\":true,\"sha256\":\"" + VerifiedCache.Hash(cached) + "\",\"bytes\":" + new FileInfo(cached).Length + ",\"path\":\"" + cached.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                File.WriteAllText(args[1], report, new UTF8Encoding(false));
                return 0;
            }
            catch (Exception ex)
            {
                // On failure only the exception type name is reported.
                File.WriteAllText(args[1], "{\"ok\":false,\"error\":\"" + ex.GetType().Name + "\"}", new UTF8Encoding(false));
                return 1;
            }
        }

        bool preview = false;
        bool tray = false;
        // --demo only changes the backend argument built below, and --startup counts the same as
        // --tray.
        bool demo = Array.IndexOf(args, "--demo") >= 0;
        foreach (string a in args)
        {
            if (a == "--preview") preview = true;
            if (a == "--tray" || a == "--startup") tray = true;
        }

        // Self-update is attempted before the argument check, so it also runs when the arguments
        // are then rejected.
        if (!preview) SelfUpdate.TryApply(args);

        bool allowed = true;
        foreach (string a in args)
        {
            // Any argument outside the five accepted forms ends the run with code 2, before any
            // window, download or launch.
            if (a != "--preview" && a != "--demo" && a != "--tray" && a != "--startup" && !a.StartsWith("--channel=")) allowed = false;
        }
        if (!allowed && args.Length != 0) return 2;
        string argument = QuickPackage.BackendArgument(demo);

        if (preview || tray)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (QuickWindow window = new QuickWindow(preview, argument, tray)) Application.Run(window);
            return 0;
        }

        try
        {
            string cached = QuickPackage.Resolve(System.Threading.CancellationToken.None, null);
            string channel = Environment.GetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL");
            // The channel is appended only when the backend argument does not already mention
            // --channel; an empty argument with channel "03" becomes "--channel=03".
            if (!string.IsNullOrEmpty(channel) && !argument.Contains("--channel"))
            {
                argument = (argument + " --channel=" + channel).Trim();
            }
            ProcessStartInfo start = new ProcessStartInfo(cached);
            start.WorkingDirectory = Path.GetDirectoryName(cached);
            start.UseShellExecute = true;
            start.Arguments = argument;
            // With shell execute Process.Start can return null, in which case the launcher returns
            // at once instead of waiting.
            using (Process process = Process.Start(start)) { if (process != null) process.WaitForExit(); }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível abrir o suporte: " + ex.Message, BrandInfo.Title + " " + BrandInfo.Subtitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// Title and Subtitle form the window header, tray text and error caption. WindowClass is the class
/// name QuickWindow searches for to bring an open engine window forward.
/// </summary>
static class BrandInfo
{
    internal const string Title = "Atendimento Remoto";
    internal const string Subtitle = "Cliente Leve";
    internal const string AppName = "Generico-Quick-Mini";
    internal const string RegistryKey = @"Software\AtendimentoRemoto\Quick";
    internal const string CacheDir = "AtendimentoRemoto-Suporte";
    internal const string LeveExeName = "Generico-Cliente-Leve.exe";
    internal const string EngineExeName = "Generico-Suporte-Quick.exe";
    internal const string WindowClass = "RemotingSuporteCardV2";
    internal const string PackageName = "Atendimento Remoto Cliente Leve";
}
