/*
 * Dialog and tray front end that fetches the support engine through QuickPackage.Resolve on a
 * worker thread, shows its progress, then starts the engine and waits for it to exit. Begin holds
 * that flow. It is reached from the Shown handler at startup and from the tray menu or
 * double-click, and the running flag keeps a second launch from starting while one is in progress.
 * In tray mode the form stays hidden, the engine gets --tray, and the launcher keeps living after
 * the engine exits. The autostart checkbox and tray menu item mirror each other, and
 * ExitApplication is the shared exit path that cancels work, kills the engine and ends the message
 * loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class QuickWindow : Form
{
    readonly Label status = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button cancel = new Button();
    readonly CheckBox chkAutostart = new CheckBox();
    /// <summary>
    /// One source for the form's whole life, never replaced; once cancelled, any later Begin ends
    /// silently at the cancellation check or in its catch.
    /// </summary>
    readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    readonly bool preview;
    readonly string backendArgument;
    readonly bool startInTray;

    NotifyIcon notifyIcon;
    ContextMenuStrip trayMenu;
    ToolStripMenuItem menuAutostart;

    /// <summary>
    /// The engine started by the latest Begin; ExitApplication kills it if it is still running, so
    /// quitting the launcher also ends the engine.
    /// </summary>
    Process engineProcess;
    /// <summary>
    /// True from the start of a non-preview Begin until its finally block, including the wait for
    /// the engine; ShowOrRestoreSuporte starts no second run while it is set.
    /// </summary>
    bool running;
    bool initialShowDone;
    /// <summary>
    /// Set by ExitApplication before Application.Exit, which raises FormClosing, so the closing
    /// handler does not re-enter the exit path.
    /// </summary>
    bool isExiting;

    /// <summary>
    /// Win32 calls used to find the engine's window by class name and bring it forward.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

    internal QuickWindow(bool previewOnly, string argument, bool trayMode)
    {
        preview = previewOnly;
        backendArgument = argument;
        startInTray = trayMode;

        Text = QuickPackage.Name;
        ClientSize = new Size(480, 315);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Only an ArgumentException is caught; the form then keeps its default icon, which the
        // tray icon copies.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

        // The tray icon is created and shown in every mode, not just on tray starts.
        InitTray();

        Panel header = new Panel { BackColor = Color.FromArgb(20, 71, 125), Dock = DockStyle.Top, Height = 72 };
        header.Controls.Add(new Label { Text = BrandInfo.Title, ForeColor = Color.White, Font = new Font("Segoe UI", 17, FontStyle.Bold), Location = new Point(22, 12), AutoSize = true });
        header.Controls.Add(new Label { Text = BrandInfo.Subtitle, ForeColor = Color.White, Location = new Point(24, 45), AutoSize = true });
        Controls.Add(header);

        // An empty ReleaseConfig.Hash selects the no-release text; this only changes what is shown
        // and does not by itself stop Begin.
        string message = string.IsNullOrEmpty(ReleaseConfig.Hash)
            ? "Nenhum canal publicado. Execute scripts/publish-release.ps1 para publicar."
            : "Preparando o cliente de suporte…";

        Controls.Add(new Label { Text = message, Location = new Point(22, 91), Size = new Size(438, 47) });
        status.SetBounds(22, 147, 438, 42);
        status.Text = preview ? message : "Preparando…";
        Controls.Add(status);
        progress.SetBounds(22, 195, 436, 17);
        Controls.Add(progress);

        bool autostartOn = Autostart.IsEnabled();
        chkAutostart.Text = "Iniciar com o Windows (na bandeja do sistema)";
        chkAutostart.Location = new Point(22, 230);
        chkAutostart.Size = new Size(310, 24);
        chkAutostart.Font = new Font("Segoe UI", 9);
        chkAutostart.Checked = autostartOn;
        // When the tray menu handler sets the checkbox to a new value this event fires too, so a
        // menu toggle writes the same setting again and reaches MarkConfigured, which the menu
        // path does not call on its own.
        chkAutostart.CheckedChanged += delegate
        {
            if (preview) return;
            Autostart.SetEnabled(chkAutostart.Checked);
            Autostart.MarkConfigured();
            if (menuAutostart != null) menuAutostart.Checked = chkAutostart.Checked;
        };
        Controls.Add(chkAutostart);

        cancel.SetBounds(336, 268, 122, 34);
        cancel.Text = "Cancelar";
        // The button always quits the application; after an error, or in preview, its text reads
        // Fechar.
        cancel.Click += delegate
        {
            if (running) cancellation.Cancel();
            ExitApplication();
        };
        Controls.Add(cancel);

        // Shown is handled once (a tray start raises it itself, and the first real Show raises it
        // again); setting initialShowDone first lets the later Hide and Show calls reach
        // SetVisibleCore unchanged.
        Shown += async delegate
        {
            if (initialShowDone) return;
            initialShowDone = true;
            if (startInTray)
            {
                Hide();
                await Begin(true);
            }
            else
            {
                await Begin(false);
            }
        };

        // Closing the window ends the whole application instead of leaving it in the tray.
        FormClosing += delegate
        {
            if (isExiting) return;
            ExitApplication();
        };
    }

    /// <summary>
    /// In tray mode the form must stay hidden until Shown has fired once, but its handle is still
    /// created so BeginInvoke from Progress works, and Shown is raised from here, since a form
    /// that never becomes visible raises no Shown of its own.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (startInTray && !initialShowDone)
        {
            value = false;
            // The handle check makes this run once; the queued OnShown fires when the message loop
            // starts and runs the Shown handler, which sets initialShowDone.
            if (!IsHandleCreated) { CreateHandle(); BeginInvoke(new Action(() => OnShown(EventArgs.Empty))); }
        }
        base.SetVisibleCore(value);
    }

    void InitTray()
    {
        trayMenu = new ContextMenuStrip();

        ToolStripMenuItem showItem = new ToolStripMenuItem("Abrir " + BrandInfo.Title + " " + BrandInfo.Subtitle, null, delegate
        {
            ShowOrRestoreSuporte();
        });
        showItem.Font = new Font(showItem.Font, FontStyle.Bold);
        trayMenu.Items.Add(showItem);

        // Toggles from the stored autostart state, not from the menu check mark, and copies the
        // result to the checkbox.
        menuAutostart = new ToolStripMenuItem("Iniciar com o Windows", null, delegate
        {
            if (preview) return;
            bool newVal = !Autostart.IsEnabled();
            Autostart.SetEnabled(newVal);
            menuAutostart.Checked = newVal;
            chkAutostart.Checked = newVal;
        });
        menuAutostart.Checked = Autostart.IsEnabled();
        trayMenu.Items.Add(menuAutostart);

        trayMenu.Items.Add(new ToolStripSeparator());

        ToolStripMenuItem exitItem = new ToolStripMenuItem("Sair", null, delegate { ExitApplication(); });
        trayMenu.Items.Add(exitItem);

        notifyIcon = new NotifyIcon();
        try { notifyIcon.Icon = Icon; } catch { }
        notifyIcon.ContextMenuStrip = trayMenu;
        notifyIcon.Text = BrandInfo.Title + " — " + BrandInfo.Subtitle;
        notifyIcon.Visible = true;

        notifyIcon.DoubleClick += delegate
        {
            ShowOrRestoreSuporte();
        };
    }

    async void ShowOrRestoreSuporte()
    {
        // An engine window that is already open is restored (9 is SW_RESTORE) and focused;
        // otherwise a new run starts only if none is active.
        IntPtr hwnd = FindWindow(BrandInfo.WindowClass, null);
        if (hwnd != IntPtr.Zero)
        {
            ShowWindow(hwnd, 9);
            SetForegroundWindow(hwnd);
            return;
        }

        if (!running)
        {
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            await Begin(false);
        }
    }

    void ExitApplication()
    {
        // The flag is set first because Application.Exit below raises FormClosing.
        isExiting = true;
        try { cancellation.Cancel(); } catch { }
        try
        {
            if (engineProcess != null && !engineProcess.HasExited) engineProcess.Kill();
        }
        catch { }

        if (notifyIcon != null)
        {
            // Hiding and disposing the tray icon before exit keeps a stale icon from lingering in
            // the notification area.
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            notifyIcon = null;
        }

        Application.Exit();
    }

    void Progress(long bytes)
    {
        // Called from the worker thread inside Resolve; the update is posted to the UI thread, and
        // calls made before the handle exists or after disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            string channel = Environment.GetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL");
            long size = ReleaseConfig.GetSizeForChannel(channel);
            // When the channel has no known size the release size is used, so the division below
            // never divides by zero.
            if (size <= 0)
            {
                size = ReleaseConfig.Size;
            }
            // With 25,000,000 of 50,000,000 bytes this shows 50% and "Preparando 25.0 / 50.0 MB…";
            // Math.Min caps the bar if the byte count passes the size.
            progress.Value = Math.Min(100, (int)(bytes * 100 / size));
            status.Text = "Preparando " + (bytes / 1000000.0).ToString("0.0") + " / " + (size / 1000000.0).ToString("0.0") + " MB…";
        }));
    }

    /// <summary>
    /// fromTray marks a background start: the engine gets --tray, the form is neither hidden nor
    /// closed around it, and an error brings the form into view.
    /// </summary>
    async Task Begin(bool fromTray)
    {
        // Preview mode shows a fixed state and never downloads or starts anything.
        if (preview)
        {
            progress.Value = 60;
            status.Text = "Prévia local — nenhum download ou acesso iniciado.";
            cancel.Text = "Fechar";
            return;
        }

        running = true;
        try
        {
            try
            {
                // Resolve runs on the thread pool so the form keeps painting while Progress
                // reports bytes.
                string cached = await Task.Run(delegate { return QuickPackage.Resolve(cancellation.Token, Progress); });

                // A cancel that arrives just as Resolve returns stops here instead of launching
                // the engine.
                cancellation.Token.ThrowIfCancellationRequested();
                status.Text = "Arquivo verificado. Abrindo suporte…";
                progress.Value = 100;
                string argument = backendArgument;
                if (fromTray)
                {
                    argument += " --tray";
                }

                string channel = Environment.GetEnvironmentVariable("PRIVEDOR_SUPPORT_CHANNEL");
                if (!string.IsNullOrEmpty(channel) && !argument.Contains("--channel"))
                {
                    argument += " --channel=" + channel;
                }
                argument = argument.Trim();

                ProcessStartInfo start = new ProcessStartInfo(cached);
                start.WorkingDirectory = Path.GetDirectoryName(cached);
                start.UseShellExecute = true;
                start.Arguments = argument;
                // The previous run's process, if any, has exited by now; its handle is released.
                if (engineProcess != null) engineProcess.Dispose();
                engineProcess = Process.Start(start);
                // A null process is turned into an error shown in the status line.
                if (engineProcess == null) throw new IOException("Não foi possível abrir o suporte.");
                if (!fromTray)
                {
                    Hide();
                }
                // The wait runs on the thread pool so the tray menu stays responsive while the
                // engine is open.
                await Task.Run(delegate { engineProcess.WaitForExit(); });
                // With autostart off and a start from the window, the launcher quits along with
                // the engine; otherwise it stays in the tray for another run.
                if (!Autostart.IsEnabled() && !fromTray)
                {
                    ExitApplication();
                }
            }
            catch (Exception ex)
            {
                // Errors caused by cancelling or by the form going away are dropped without
                // touching the controls.
                if (cancellation.IsCancellationRequested || IsDisposed)
                {
                    return;
                }
                status.Text = ex.Message;
                progress.Value = 0;
                cancel.Text = "Fechar";
                // A tray start has no visible form, so it is shown here to make the error visible.
                if (fromTray)
                {
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                }
            }
        }
        finally
        {
            // Reset even after an error or a cancel so the tray menu can start a new run.
            running = false;
        }
    }
}
