using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class QuickPackage {
    internal static string Name { get { return "Atendimento Remoto Cliente Leve"; } }

    internal static string CacheRoot() {
        string env = Environment.GetEnvironmentVariable("PRIVEDOR_QUICK_CACHE");
        // A non-empty PRIVEDOR_QUICK_CACHE replaces the default location and is turned into a full
        // path.
        if (!string.IsNullOrWhiteSpace(env)) return Path.GetFullPath(env);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AtendimentoRemoto-Suporte", "quick-cache");
    }

    internal static string Resolve(CancellationToken token, Action<long> progress) {
        const string hash = "5aa88ce3b3ba8d19c582c30618deaa88b5aeeb163bb831803e28dcc93c9e734c"; const long size = 4608L;
        // Each hash gets its own cache folder, so engines of different versions never overwrite
        // one another.
        var file = VerifiedCache.Ensure(Path.Combine(CacheRoot(), hash), hash, size, delegate(Stream output, CancellationToken cancel) {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.deflate")) {
                if (resource == null) throw new InvalidDataException("Motor não encontrado no pacote.");
                // The embedded engine is decompressed with a cap at the expected size, and Ensure
                // then checks its hash before it is used.
                using (var deflated = new DeflateStream(resource, CompressionMode.Decompress)) VerifiedCache.CopyLimited(deflated, output, size, cancel, progress);
            }
        }, token);
        return file;
    }
    internal static string BackendArgument(bool demo) { return demo ? "--demo" : ""; }
    internal static string PayloadExeName() { return "Generico-Suporte-Quick.exe"; }
}
