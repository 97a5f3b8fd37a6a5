/*
 * Starts a bundled Node server as a child process on a loopback port, shows a tray icon, and opens
 * the app in a browser window. Main uses a named mutex so only one copy runs. A second copy
 * signals a named auto-reset event and exits, and the first copy's tray timer picks up that signal
 * to open another window. LocalServer refuses to start if anything already answers the port's
 * health endpoint; otherwise it launches node.exe and polls until the health reply echoes a fresh
 * instance id. StageTray watches the child and ends the message loop when it exits, and "--verify
 * <port>" runs the same start-and-stop path and reports the result as an exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal static class Launcher
{
    internal const string AppName = "Scripture Stage";
    private const string MutexName = "ScriptureStage.Desktop";
    private const string ReopenName = "ScriptureStage.Reopen";

    [STAThread]
    internal static int Main(string[] args)
    {
        // The verify path skips visual styles and the single-instance mutex and returns Verify's
        // code directly.
        if (args.Length > 0 && args[0] == "--verify")
        {
            return Verify(args);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            bool firstInstance;
            // The event is opened before the mutex, so a copy that finds the mutex taken already
            // holds a handle it can signal. Both handles stay alive until the tray loop ends.
            using (var reopen = new EventWaitHandle(false, EventResetMode.AutoReset, ReopenName))
            using (new Mutex(false, MutexName, out firstInstance))
            {
                if (!firstInstance)
                {
                    // Set on an auto-reset event is consumed by the first WaitOne that sees it, so
                    // each extra launch opens at most one window.
                    reopen.Set();
                    return 0;
                }

                // The LocalServer constructor blocks until the child answers or throws. The nested
                // usings dispose the tray before the server.
                using (var server = new LocalServer(4387))
                using (var tray = new StageTray(server, reopen))
                {
                    // This calls OpenWindow rather than OpenSafely, so a browser launch failure
                    // reaches the catch below, stops the server through the usings, and returns 1.
                    tray.OpenDesk();
                    Application.Run(tray);
                }
            }

            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns 2 unless the arguments are exactly "--verify" and a port from 1024 to 65535 (so
    /// "--verify 80" gives 2). Otherwise it returns 1 when the server can't start or has already
    /// exited, and 0 when it is healthy.
    /// </summary>
    private static int Verify(string[] args)
    {
        int port;
        if (args.Length != 2 ||
            !Int32.TryParse(args[1], out port) ||
            port < 1024 ||
            port > 65535)
        {
            return 2;
        }

        try
        {
            using (var server = new LocalServer(port))
                return server.HasExited ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }
}

internal sealed class LocalServer : IDisposable
{
    private readonly Process process;
    internal readonly string Address;
    internal bool HasExited { get { return process.HasExited; } }

    internal LocalServer(int port)
    {
        Address = "http://127.0.0.1:" + port;
        // Any reply before launching means the port is taken. The reply text picks which message
        // is thrown.
        string identity = ReadHealth();
        if (identity != null)
        {
            string message = identity.Contains("\"app\":\"Scripture Stage\"")
                ? "Close the older Scripture Stage launcher, then open the installed app again."
                : "Another application is already using Scripture Stage’s local port (" + port + ").";
            throw new InvalidOperationException(message);
        }

        string root = AppDomain.CurrentDomain.BaseDirectory;
        string node = Path.Combine(root, "runtime", "node.exe");
        string workingDirectory = Path.Combine(root, "app");
        string server = Path.Combine(workingDirectory, "server.js");
        if (!File.Exists(node) || !File.Exists(server))
        {
            throw new FileNotFoundException(
                "Scripture Stage files are missing. Run the Windows installer again.");
        }

        // A random id passed through the environment must come back in the health reply, so
        // another server answering the port is never mistaken for this child.
        string instance = Guid.NewGuid().ToString("N");
        // Standard input is redirected because Dispose closes it as the shutdown request.
        var start = new ProcessStartInfo
        {
            FileName = node,
            Arguments = "\"" + server + "\" --desktop",
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true
        };
        // Options inherited from the user's environment are removed so they don't reach the
        // bundled runtime.
        start.EnvironmentVariables.Remove("NODE_OPTIONS");
        start.EnvironmentVariables["SCRIPTURE_PORT"] = port.ToString();
        start.EnvironmentVariables["SCRIPTURE_DESKTOP_INSTANCE"] = instance;
        process = Process.Start(start);
        if (process == null)
        {
            throw new InvalidOperationException(
                "The local Scripture Stage server could not be started.");
        }

        try
        {
            var startup = Stopwatch.StartNew();
            // Probes every 75 ms for up to 9000 ms, stopping early if the child dies.
            while (startup.ElapsedMilliseconds < 9000 && !process.HasExited)
            {
                string health = ReadHealth();
                if (health != null && health.Contains("\"instance\":\"" + instance + "\""))
                    return;
                Thread.Sleep(75);
            }
            throw new InvalidOperationException(
                "Scripture Stage could not open its local server. Close any other Scripture Stage session, then try again.");
        }
        catch
        {
            // The caller never receives this object on failure, so the child is stopped here
            // before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the first chunk of the health reply, or null on refusal, timeout or an HTTP error
    /// status, since HttpWebRequest raises WebException for those. The proxy is cleared so the
    /// loopback call isn't routed elsewhere.
    /// </summary>
    private string ReadHealth()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create(Address + "/api/health");
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // Short timeouts keep each probe well inside the 9 s startup budget.
            request.Timeout = 400;
            request.ReadWriteTimeout = 400;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                char[] buffer = new char[512];
                // A single Read can return only part of the body. Both Contains checks rely on
                // their fields arriving in this first read of at most 512 characters.
                int count = reader.Read(buffer, 0, buffer.Length);
                return new string(buffer, 0, count);
            }
        }
        catch (WebException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives the child 3800 ms to exit after stdin closes, then kills it and waits up to 1200 ms
    /// more. Those two exception types are ignored so process.Dispose in finally still runs.
    /// </summary>
    public void Dispose()
    {
        try
        {
            try
            {
                process.StandardInput.Close();
                if (!process.WaitForExit(3800))
                {
                    process.Kill();
                    process.WaitForExit(1200);
                }
            }
            catch (InvalidOperationException) { }
            catch (IOException) { }
        }
        finally
        {
            process.Dispose();
        }
    }
}

internal sealed class StageTray : ApplicationContext
{
    private readonly LocalServer server;
    private readonly NotifyIcon tray;
    private readonly Icon icon;
    private readonly ContextMenuStrip menu;
    private readonly Timer timer;

    internal StageTray(LocalServer server, EventWaitHandle reopen)
    {
        this.server = server;
        icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        menu = new ContextMenuStrip();
        // An empty path opens the server root as the live desk.
        menu.Items.Add("Open live desk", null, delegate { OpenSafely(""); });
        menu.Items.Add("Open projector", null, delegate { OpenSafely("/projector.html"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit Scripture Stage", null, delegate { ExitThread(); });
        tray = new NotifyIcon
        {
            Icon = icon,
            ContextMenuStrip = menu,
            Text = Launcher.AppName,
            Visible = true
        };
        tray.DoubleClick += delegate { OpenSafely(""); };
        // WinForms timer ticks run on the UI thread, so the MessageBox and ExitThread calls below
        // happen on the message loop.
        timer = new Timer { Interval = 350 };
        timer.Tick += delegate
        {
            if (server.HasExited)
            {
                // The timer is stopped before the modal box because that box keeps pumping
                // messages, and further ticks would show it again.
                timer.Stop();
                MessageBox.Show(
                    "The local server stopped. Open Scripture Stage again to restart it.",
                    Launcher.AppName);
                ExitThread();
                return;
            }
            // A zero timeout makes this a non-blocking check, and a successful wait resets the
            // event.
            if (reopen.WaitOne(0)) OpenSafely("");
        };
        timer.Start();
    }

    internal void OpenDesk() { OpenWindow(""); }

    private void OpenSafely(string path)
    {
        try { OpenWindow(path); }
        catch (Exception error) { MessageBox.Show(error.Message, Launcher.AppName); }
    }

    private void OpenWindow(string path)
    {
        // When Chrome or Edge is found it runs with "--app=" plus the address. Otherwise the
        // address itself goes to the shell, which opens the default handler.
        string address = server.Address + path;
        string browser = FindBrowser();
        var start = new ProcessStartInfo
        {
            FileName = browser ?? address,
            Arguments = browser == null ? "" : "--app=" + address,
            UseShellExecute = true
        };
        using (Process.Start(start)) { }
    }

    /// <summary>
    /// Chrome is looked for under all three roots before Edge, and the first existing path wins.
    /// Empty folder paths are skipped.
    /// </summary>
    private static string FindBrowser()
    {
        string[] roots = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        string[] relatives = new[] {
            @"Google\Chrome\Application\chrome.exe",
            @"Microsoft\Edge\Application\msedge.exe"
        };
        foreach (string relative in relatives)
            foreach (string root in roots)
            {
                if (String.IsNullOrEmpty(root)) continue;
                string full = Path.Combine(root, relative);
                if (File.Exists(full)) return full;
            }
        return null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Dispose();
            // The icon is hidden before disposal so it leaves the notification area. The server is
            // not disposed here because Main's using owns it.
            tray.Visible = false;
            tray.Dispose();
            menu.Dispose();
            if (icon != null) icon.Dispose();
        }
        base.Dispose(disposing);
    }
}
