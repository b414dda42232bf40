/*
 * Replaces the running executable with a newer build when the update service reports a different
 * hash for this file name. TryApply fetches the hash, URL and size, downloads into a side-by-side
 * .update file, verifies it, swaps it in with a .previous backup, then relaunches with the same
 * arguments and exits. Any failure leaves the current executable running and appends the exception
 * type to a log beside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class SelfUpdate {
    private const string ApiBase = "https://updates.example";

    internal static void TryApply(string[] args) {
        string currentExe = Application.ExecutablePath;
        string fileName = Path.GetFileName(currentExe);
        string currentDir = Path.GetDirectoryName(currentExe);
        try {
            string backup = Path.Combine(currentDir, fileName + ".previous");
            // A backup left by an earlier swap is removed on a later start; failure to delete it
            // is ignored.
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }
            string hashJson = FetchJson(ApiBase + "/api/check-update?file=" + Uri.EscapeDataString(fileName));
            if (hashJson == null) return;
            string expectedHash = ExtractJsonString(hashJson, "sha256");
            string downloadUrl = ExtractJsonString(hashJson, "url");
            long size = ExtractJsonLong(hashJson, "bytes");
            // A missing or non-numeric bytes field parses as 0, so the response is dropped.
            if (string.IsNullOrEmpty(expectedHash) || string.IsNullOrEmpty(downloadUrl) || size <= 0) return;
            // Aceita apenas URL absoluta HTTPS.
            if (!downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            // A matching hash means this build is current, so nothing is downloaded.
            if (VerifiedCache.Hash(currentExe).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) return;
            var staged = Path.Combine(currentDir, fileName + ".update");
            try { if (File.Exists(staged)) File.Delete(staged); } catch { }
            // CreateNew throws if the stale file could not be deleted above, ending the attempt
            // through the outer catch.
            using (FileStream output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                VerifiedCache.Download(new Uri(downloadUrl), output, size, System.Threading.CancellationToken.None, null);
            // Both the length and the hash announced by the service must match before the swap.
            if (!VerifiedCache.Valid(staged, expectedHash, size)) { File.Delete(staged); return; }
            // Backup primeiro: se a troca falhar, o original é restaurado.
            File.Move(currentExe, backup);
            try {
                File.Move(staged, currentExe);
            } catch (Exception moveEx) {
                // Restaura o arquivo original se a troca falhar.
                try { if (File.Exists(currentExe)) File.Delete(currentExe); } catch { }
                try { File.Move(backup, currentExe); } catch { }
                try { if (File.Exists(staged)) File.Delete(staged); } catch { }
                LogUpdateError(currentDir, fileName, moveEx.GetType().Name);
                return;
            }
            ProcessStartInfo restart = new ProcessStartInfo(currentExe);
            restart.WorkingDirectory = currentDir;
            restart.UseShellExecute = true;
            restart.Arguments = BuildArguments(args);
            // The new build receives the original arguments, and this process then exits.
            Process.Start(restart);
            Environment.Exit(0);
        } catch (Exception ex) {
            LogUpdateError(currentDir, fileName, ex.GetType().Name);
        }
    }

    private static void LogUpdateError(string directory, string fileName, string kind) {
        try { File.AppendAllText(Path.Combine(directory, fileName + ".update-error.log"), DateTime.UtcNow.ToString("o") + " self-update failed: " + kind + "\r\n"); } catch { }
    }

    /// <summary>
    /// Empty arguments and arguments containing spaces or quotes are wrapped in quotes, with inner
    /// quotes escaped and the backslashes before them or before the closing quote doubled, for
    /// example a b\ becomes "a b\\".
    /// </summary>
    private static string BuildArguments(string[] args) {
        StringBuilder sb = new StringBuilder();
        foreach (string arg in args) {
            if (sb.Length > 0) sb.Append(' ');
            if (arg.Length == 0 || arg.IndexOfAny(new char[] { ' ', '"' }) >= 0) {
                sb.Append('"').Append(Regex.Replace(Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1")).Append('"');
            } else {
                sb.Append(arg);
            }
        }
        return sb.ToString();
    }

    private static string FetchJson(string url) {
        try {
            // Sets TLS 1.2 process-wide, affecting this and later requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(url);
            // Redirects are not followed, so any response other than 200 yields null.
            req.AllowAutoRedirect = false; req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = "PRIVEDOR-Quick-Mini/0.1-test";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                if (resp.StatusCode != HttpStatusCode.OK) return null;
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    StringBuilder sb = new StringBuilder();
                    char[] buffer = new char[4096];
                    int read;
                    while ((read = sr.Read(buffer, 0, buffer.Length)) > 0) {
                        sb.Append(buffer, 0, read);
                        // Bodies longer than 65536 characters are rejected instead of parsed.
                        if (sb.Length > 65536) return null;
                    }
                    return sb.ToString();
                }
            }
        } catch {
            return null;
        }
    }

    private static string ExtractJsonString(string json, string key) {
        // A regex lookup, not a JSON parser: it takes the first "key": "value" pair anywhere in
        // the text and stops at the first quote, so escaped quotes end the value.
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        if (!m.Success) return null;
        return m.Groups[1].Value;
    }

    private static long ExtractJsonLong(string json, string key) {
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\\d+)");
        if (!m.Success) return 0;
        // Only unsigned digits match, so a negative number yields 0; a digit run too large for
        // long throws, which the outer catch in TryApply logs.
        return long.Parse(m.Groups[1].Value);
    }
}
