/*
 * The tests build QuickWindow inside the test process, drive its checkbox, button and tray menu
 * items, and pump Windows Forms messages until the expected state shows. Private fields are read
 * by reflection, so renaming trayMenu, notifyIcon, engineProcess or running breaks them. The
 * constructor resets the Run key, autostart and the settings key, and sets the cache and channel
 * variables on this process, as the --channel=05 assertions rely on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>Builds the window as LauncherMain does and drives its real controls and tray menu, under Xvfb.</summary>
public class WindowTests : IDisposable
{
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    readonly string cache = Path.Combine(Path.GetTempPath(), "leve-window-" + Guid.NewGuid().ToString("N"));

    public WindowTests()
    {
        // The host's setup: every Windows has the Run key, Mono's registry starts without it.
        Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
        // Autostart is switched off and the settings key removed so no earlier test's choice
        // carries over.
        Autostart.SetEnabled(false);
        Registry.CurrentUser.DeleteSubKeyTree("Software\\AtendimentoRemoto\\Quick", false);
        Environment.SetEnvironmentVariable("PRIVEDOR_QUICK_CACHE", cache);
        Environment.SetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL", "05");
    }

    public void Dispose() { try { Directory.Delete(cache, true); } catch { } }

    static T Field<T>(QuickWindow window, string name)
    {
        return (T)typeof(QuickWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
    }

    static ToolStripItem TrayItem(QuickWindow window, string text)
    {
        return Field<ContextMenuStrip>(window, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == text);
    }

    static void Pump(Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        // DoEvents lets queued events and timers run; the loop gives up after 30 seconds and the
        // final check fails the test.
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    static string RunValue()
    {
        // Null when the key or the value is missing.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) return key == null ? null : (string)key.GetValue(BrandInfo.AppName);
    }

    [Fact]
    public void PreviewShowsItsStatusWritesNothingAndCloseQuits()
    {
        var window = new QuickWindow(true, QuickPackage.BackendArgument(false), false);
        window.Show();
        // The status label is found by its Y position of 147, so moving it breaks this lookup.
        Label status = window.Controls.OfType<Label>().First(l => l.Location.Y == 147);
        Pump(() => status.Text == "Prévia local — nenhum download ou acesso iniciado.");
        Assert.Equal(60, window.Controls.OfType<ProgressBar>().Single().Value);
        // With the first constructor argument true, ticking the box must not write the Run value.
        window.Controls.OfType<CheckBox>().Single().Checked = true;
        Assert.Null(RunValue());
        Assert.False(Autostart.IsConfigured());
        Button close = window.Controls.OfType<Button>().Single();
        Assert.Equal("Fechar", close.Text);
        close.PerformClick();
        Pump(() => window.IsDisposed);
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public void AutostartBoxAndTrayItemStayInStep()
    {
        var window = new QuickWindow(false, "", false);
        CheckBox box = window.Controls.OfType<CheckBox>().Single();
        var item = (ToolStripMenuItem)TrayItem(window, "Iniciar com o Windows");
        box.Checked = true;
        // The value is the quoted executable path with --tray, and the tray item follows the box.
        Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", RunValue());
        Assert.True(Autostart.IsConfigured());
        Assert.True(item.Checked);
        item.PerformClick();
        Assert.Null(RunValue());
        Assert.False(box.Checked);
        Assert.False(item.Checked);
        TrayItem(window, "Sair").PerformClick();
        // Sair is expected to clear the tray icon field.
        Assert.Null(Field<NotifyIcon>(window, "notifyIcon"));
    }

    [Fact]
    public void MissingRunKeyMeansNothingIsWritten()
    {
        Registry.CurrentUser.DeleteSubKeyTree(RunKey);
        var window = new QuickWindow(false, "", false);
        window.Controls.OfType<CheckBox>().Single().Checked = true;
        // With the Run key gone, ticking the box must not recreate it.
        Assert.Null(Registry.CurrentUser.OpenSubKey(RunKey));
        Assert.False(Autostart.IsEnabled());
        window.Dispose();
    }

    [Fact]
    public void TrayStartStaysInTrayAndOpenRunQuitsWhenTheEngineExits()
    {
        var window = new QuickWindow(false, QuickPackage.BackendArgument(false), true);
        // Visible is set to true, yet with the third argument true the window is expected to hide
        // itself and start the engine with --tray.
        window.Visible = true;
        Pump(() => Field<Process>(window, "engineProcess") != null);
        Process engine = Field<Process>(window, "engineProcess");
        Assert.Equal("--tray --channel=05", engine.StartInfo.Arguments);
        Assert.False(window.Visible);
        // The test host's standard input is closed, so the stand-in engine exits at once.
        Pump(() => engine.HasExited && !Field<bool>(window, "running"));
        Assert.NotNull(Field<NotifyIcon>(window, "notifyIcon"));

        // Opening from the tray starts a second engine without --tray; once that one exits the
        // tray icon is expected to be dropped.
        TrayItem(window, "Abrir " + BrandInfo.Title + " " + BrandInfo.Subtitle).PerformClick();
        Pump(() => Field<Process>(window, "engineProcess") != engine);
        Assert.Equal("--channel=05", Field<Process>(window, "engineProcess").StartInfo.Arguments);
        Pump(() => Field<NotifyIcon>(window, "notifyIcon") == null);
    }
}
