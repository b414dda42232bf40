/*
 * Provides the engine executable from a per-user cache, unpacking it from a deflate-compressed
 * resource in this assembly only when no valid copy is cached. VerifiedCache handles the locking,
 * the size and hash checks and the final move.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

internal static class QuickPackage {
    internal static string Name { get { return BrandInfo.PackageName; } }

    internal static string CacheRoot() {
        string env = Environment.GetEnvironmentVariable("PRIVEDOR_QUICK_CACHE");
        // A non-empty PRIVEDOR_QUICK_CACHE replaces the default location and is turned into a full
        // path.
        if (!string.IsNullOrWhiteSpace(env)) return Path.GetFullPath(env);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandInfo.CacheDir, "quick-cache");
    }

    internal static string Resolve(CancellationToken token, Action<long> progress) {
        // The cache directory is named after the expected hash, so each release gets its own copy;
        // progress receives the running count of decompressed bytes.
        return VerifiedCache.Ensure(Path.Combine(CacheRoot(), ReleaseConfig.Hash), ReleaseConfig.Hash, ReleaseConfig.Size, delegate(Stream output, CancellationToken cancel) {
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("engine.deflate")) {
                if (resource == null) throw new InvalidDataException("Motor não encontrado no pacote.");
                // Decompressed output is capped at ReleaseConfig.Size, so an oversized payload
                // fails before it is fully written.
                using (var deflated = new DeflateStream(resource, CompressionMode.Decompress)) VerifiedCache.CopyLimited(deflated, output, ReleaseConfig.Size, cancel, progress);
            }
        }, token);
    }
    internal static string BackendArgument(bool demo) { return demo ? "--demo" : ""; }
    internal static string PayloadExeName() { return BrandInfo.EngineExeName; }
}
