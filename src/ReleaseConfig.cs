/// <summary>
/// Fixed expected SHA-256, byte length and download URL for the engine; the per-channel getters
/// ignore their argument and return these same values for any channel.
/// </summary>
internal static class ReleaseConfig {
    internal const string Hash = "5aa88ce3b3ba8d19c582c30618deaa88b5aeeb163bb831803e28dcc93c9e734c";
    internal const long Size = 4608L;
    internal const string Url = "https://downloads.example/remoto/Generico-Cliente-Leve.exe";
    internal const string Channel = "";

    internal static string GetHashForChannel(string ch) {
        return Hash;
    }

    internal static string GetUrlForChannel(string ch) {
        return Url;
    }

    internal static long GetSizeForChannel(string ch) {
        return Size;
    }
}
