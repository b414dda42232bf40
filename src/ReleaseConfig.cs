using System.Security.Cryptography;

/// <summary>
/// Every channel lookup returns these same values, so the channel argument never changes which file
/// is accepted.
/// </summary>
internal static class ReleaseConfig {
    internal const string Hash = "b51812473575ad34d7b26ad38dae81038c58148e03cd8484ef4a242a4eb23091";
    internal const long Size = 27934016L;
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
