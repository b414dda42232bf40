/*
 * Produces a file whose size and SHA-256 must match expected values. Ensure serializes access to a
 * cache directory through an exclusive lock file. It returns the cached file if it is already
 * valid; otherwise a caller-supplied producer writes a uniquely named .part file, which is
 * verified and then moved into place. CopyLimited and Download provide capped, cancellable
 * streaming for such producers, and Hash and Valid do the checks.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

internal static class VerifiedCache {
    internal static string Hash(string file) {
        // Produces 64 lowercase hex characters with no separators; callers compare ignoring case.
        using (var h = SHA256.Create()) using (var s = File.OpenRead(file)) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }
    internal static bool Valid(string file, string expected, long size) { return File.Exists(file) && new FileInfo(file).Length == size && Hash(file).Equals(expected, StringComparison.OrdinalIgnoreCase); }
    internal static string Ensure(string directory, string expected, long size, Action<Stream, CancellationToken> produce, CancellationToken token) {
        // Opening cache.lock with FileShare.None excludes other holders; each IOException is
        // retried every 200 ms for up to 30 seconds, and cancellation ends the wait early.
        Directory.CreateDirectory(directory); var cache = Path.Combine(directory, "PRIVEDOR-Engine.exe"); var part = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part"); FileStream cacheLock=null; DateTime deadline=DateTime.UtcNow.AddSeconds(30); while(cacheLock==null){token.ThrowIfCancellationRequested();try{cacheLock=new FileStream(Path.Combine(directory,"cache.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){if(DateTime.UtcNow>=deadline)throw new TimeoutException("Timeout aguardando lock do cache. Tente novamente.");if(token.WaitHandle.WaitOne(200))token.ThrowIfCancellationRequested();}}
        using (cacheLock) try {
            // The check runs under the lock, so a copy finished by another process is reused
            // rather than produced again.
            if (Valid(cache, expected, size)) return cache;
            using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None)) produce(output, token);
            token.ThrowIfCancellationRequested();
            if (!Valid(part, expected, size)) throw new InvalidDataException("O arquivo recebido não corresponde à versão aprovada. Nada foi executado. Solicite um Quick atualizado ao suporte.");
            // File.Replace overwrites an existing invalid copy, while Move is used when none
            // exists; the .part file is deleted in finally if it was not moved.
            if (File.Exists(cache)) File.Replace(part, cache, null); else File.Move(part, cache);
            return cache;
        } finally { if (File.Exists(part)) File.Delete(part); }
    }
    internal static void CopyLimited(Stream input, Stream output, long maxBytes, CancellationToken token, Action<long> progress) {
        var buffer = new byte[64 * 1024]; long total = 0L; int read;
        // The cap is checked before writing, so at most maxBytes reach output; a short stream is
        // not rejected here but by the later size check in Valid.
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) { token.ThrowIfCancellationRequested(); total += read; if (total > maxBytes) throw new InvalidDataException("Arquivo maior que a versão aprovada."); output.Write(buffer, 0, read); if (progress != null) progress(total); }
        token.ThrowIfCancellationRequested();
    }
    internal static void Download(Uri url, Stream output, long size, CancellationToken token, Action<long> progress) {
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Download exige HTTPS.");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.UserAgent = "PRIVEDOR-Quick-Mini/0.1-test";
        // Cancelling aborts the request so a blocked call returns; only status 200 is accepted,
        // and the body is capped at the expected size.
        using (token.Register(delegate { request.Abort(); })) using (var response = (HttpWebResponse)request.GetResponse()) { if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("O servidor não entregou o Quick aprovado."); using (var input = response.GetResponseStream()) CopyLimited(input, output, size, token, progress); }
    }
}
