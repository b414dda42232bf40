/*
 * Each test starts a local Python update server for the published folder, makes its certificate
 * trusted for a private HOME, then runs the launcher with --demo through that server as HTTP proxy
 * and checks the launcher file afterwards. The constructor's order matters: the port is known only
 * once the server prints it, and the certificate import runs after that line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Runs the built launcher through the stand-in update service (stubs/update-server) as its proxy.</summary>
public class UpdateTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "leve-update-" + Guid.NewGuid().ToString("N"));
    readonly string exe, published;
    readonly Process server;
    readonly string port;

    public UpdateTests()
    {
        foreach (string folder in new[] { "app", "published", "home" }) Directory.CreateDirectory(Path.Combine(dir, folder));
        exe = Path.Combine(dir, "app", BrandInfo.LeveExeName);
        published = Path.Combine(dir, "published", BrandInfo.LeveExeName);
        File.Copy(typeof(QuickPackage).Assembly.Location, exe);
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.py");
        server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + Path.GetDirectoryName(published) + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // The server's first output line is its port, and ReadLine blocks until it is printed.
        port = server.StandardOutput.ReadLine();
        // Nothing here creates update-cert, so the certificate must be in place once the port line
        // has arrived; cert-sync --user writes the trust into the HOME set below, which
        // StartThroughProxy reuses.
        var trust = new ProcessStartInfo("cert-sync", "--user \"" + Path.Combine(dir, "update-cert", "cert.pem") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        trust.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
        using (Process sync = Process.Start(trust)) { sync.StandardOutput.ReadToEnd(); sync.WaitForExit(); Assert.Equal(0, sync.ExitCode); }
    }

    public void Dispose()
    {
        try { server.Kill(); } catch { }
        try { Directory.Delete(dir, true); } catch { }
    }

    string StartThroughProxy()
    {
        string output;
        Assert.Equal(0, LaunchTests.Launch(exe, "--demo", out output, start =>
        {
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            start.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
            start.EnvironmentVariables["PRIVEDOR_QUICK_CACHE"] = Path.Combine(dir, "cache");
        }));
        return output;
    }

    [Fact]
    public void PublishedBuildReplacesTheRunningFileAndTheRestartedCopyRunsOn()
    {
        // Three extra bytes make the published build differ from the running file, so a
        // replacement shows byte for byte.
        byte[] build = File.ReadAllBytes(exe).Concat(new byte[] { 1, 2, 3 }).ToArray();
        File.WriteAllBytes(published, build);
        string output = StartThroughProxy();
        Assert.Equal(build, File.ReadAllBytes(exe));
        // No backup or error log may remain after a good update.
        Assert.False(File.Exists(exe + ".previous"));
        Assert.False(File.Exists(exe + ".update-error.log"));
        Assert.Contains("Generico-Suporte-Quick started: --demo", output);
    }

    [Fact]
    public void NothingPublishedLeavesTheFileAsItWas()
    {
        byte[] before = File.ReadAllBytes(exe);
        Assert.Contains("Generico-Suporte-Quick started: --demo", StartThroughProxy());
        Assert.Equal(before, File.ReadAllBytes(exe));
        // No downloaded .update file should be left behind.
        Assert.False(File.Exists(exe + ".update"));
    }
}
