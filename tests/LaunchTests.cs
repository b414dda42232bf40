/*
 * Each test copies the built launcher into its own temporary folder, runs it under mono with its
 * cache pointed into that folder, then checks the exit code, what the support program printed and
 * what was left on disk. Run sets the environment for one launch and passes the process work to
 * Launch, which UpdateTests also calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Runs the built launcher as the program is run: mono Generico-Cliente-Leve.exe, in a folder of the test's own.</summary>
public class LaunchTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "leve-" + Guid.NewGuid().ToString("N"));
    readonly string exe;

    public LaunchTests()
    {
        Directory.CreateDirectory(dir);
        exe = Path.Combine(dir, BrandInfo.LeveExeName);
        // The assembly holding QuickPackage is the launcher itself, so this copy is what runs,
        // with the test folder as its own folder.
        File.Copy(typeof(QuickPackage).Assembly.Location, exe);
    }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    string Cache { get { return Path.Combine(dir, "cache"); } }

    int Run(string arguments, out string output, string channelVariable = null)
    {
        return Launch(exe, arguments, out output, start =>
        {
            start.EnvironmentVariables["PRIVEDOR_QUICK_CACHE"] = Cache;
            // Removing the inherited channel variable keeps the host environment from choosing the
            // channel; a test that wants one passes it in.
            start.EnvironmentVariables.Remove("PRIVEDOR_SUPPORT_CHANNEL");
            if (channelVariable != null) start.EnvironmentVariables["PRIVEDOR_SUPPORT_CHANNEL"] = channelVariable;
        });
    }

    /// <summary>Runs mono with the launcher and its standard input closed, so the support program it starts ends at once.</summary>
    internal static int Launch(string exe, string arguments, out string output, Action<ProcessStartInfo> environment)
    {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
        environment(start);
        using (var process = Process.Start(start))
        {
            // Closed input makes the support program's ReadLine return, so it exits and the
            // launcher can finish.
            process.StandardInput.Close();
            // Reading to the end before waiting keeps a full output pipe from stalling the child.
            output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    /// <summary>
    /// The cached engine sits in a folder named by the release hash.
    /// </summary>
    string Engine { get { return Path.Combine(Cache, ReleaseConfig.Hash, "PRIVEDOR-Engine.exe"); } }

    [Fact]
    public void DemoStartUnpacksVerifiesAndStartsTheEngine()
    {
        string output;
        Assert.Equal(0, Run("--demo", out output));
        Assert.Contains("Generico-Suporte-Quick started: --demo", output);
        Assert.Equal(ReleaseConfig.Hash, VerifiedCache.Hash(Engine));
    }

    [Fact]
    public void TamperedCachedEngineIsRebuilt()
    {
        string output;
        // A wrong file at the cached path must be found by its hash and size and written over.
        Directory.CreateDirectory(Path.GetDirectoryName(Engine));
        File.WriteAllText(Engine, "tampered");
        Assert.Equal(0, Run("", out output));
        Assert.Contains("Generico-Suporte-Quick started:", output);
        Assert.True(VerifiedCache.Valid(Engine, ReleaseConfig.Hash, ReleaseConfig.Size));
    }

    [Fact]
    public void ChannelComesFromArgumentThenVariableThenSiblingFile()
    {
        string output;
        // The file name ending in 04 is the last source tried: argument 7 beats variable 5, the
        // variable beats the file, and each is padded, 7 to 07.
        File.WriteAllText(Path.Combine(dir, "PRIVEDOR-Cliente-Leve-04.exe"), "");
        Run("--channel=7", out output, "5");
        Assert.Contains("started: --channel=07", output);
        Run("", out output, "5");
        Assert.Contains("started: --channel=05", output);
        Run("", out output);
        Assert.Contains("started: --channel=04", output);
    }

    [Fact]
    public void VerifyWritesReportWithCacheBesideIt()
    {
        string output, report = Path.Combine(dir, "report.json");
        Assert.Equal(0, Run("--verify \"" + report + "\" --channel=02", out output));
        string cached = Path.Combine(dir, "quick-cache", ReleaseConfig.Hash, "PRIVEDOR-Engine.exe");
        Assert.Equal("{\"ok\":true,\"sha256\":\"" + ReleaseConfig.Hash + "\",\"bytes\":" + ReleaseConfig.Size + ",\"path\":\"" + cached + "\"}", File.ReadAllText(report));
    }

    [Fact]
    public void VerifyThatCannotWriteItsCacheReportsFailure()
    {
        string output, report = Path.Combine(dir, "report.json");
        // A plain file named quick-cache blocks that folder, so the launcher should exit with 1
        // and name the exception.
        File.WriteAllText(Path.Combine(dir, "quick-cache"), "not a folder");
        Assert.Equal(1, Run("--verify \"" + report + "\"", out output));
        Assert.Equal("{\"ok\":false,\"error\":\"IOException\"}", File.ReadAllText(report));
    }

    [Fact]
    public void UnknownArgumentExitsWithTwo()
    {
        string output;
        Assert.Equal(2, Run("--bogus", out output));
        // An unknown argument must stop the launcher before any cache is made.
        Assert.False(Directory.Exists(Cache));
    }
}
