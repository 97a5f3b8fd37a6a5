/*
 * Drives the tray and the launcher process against a fake browser, and checks which addresses get
 * opened by reading the lines the fake writes. Each instance makes a fresh temp folder, installs
 * the recording script there, and deletes the folder on Dispose. Tests that rely on Windows Forms
 * events run the message loop themselves through Pump, since nothing here calls Application.Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Points LocalApplicationData at a folder whose chrome.exe records its arguments, one launch a
// line, instead of opening a window.
public class TrayTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string record;

    public TrayTests()
    {
        string browser = Path.Combine(folder, "Google", "Chrome", "Application", "chrome.exe");
        record = Path.Combine(folder, "record");
        Directory.CreateDirectory(Path.GetDirectoryName(browser));
        // The script appends all of its arguments as one line to the record file, so each launch
        // adds exactly one line.
        File.WriteAllText(browser, "#!/bin/sh\necho \"$@\" >> \"" + record + "\"\n");
        // Without the execute bit the script could not be started as a program.
        using (var chmod = Process.Start("chmod", "+x \"" + browser + "\"")) chmod.WaitForExit();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    public void Dispose() { Directory.Delete(folder, true); }

    private string[] Launches(int count)
    {
        // Waits up to five seconds for at least count lines, then returns everything recorded so
        // far, so an equality check also catches extra launches already written.
        Pump(5000, () => Recorded().Length >= count);
        return Recorded();
    }

    private string[] Recorded()
    {
        return File.Exists(record) ? File.ReadAllLines(record) : new string[0];
    }

    [Fact]
    public void StartOpensTheDeskAndKillingItEndsTheServer()
    {
        var start = new ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe") + "\"");
        start.UseShellExecute = false;
        using (var launcher = Process.Start(start))
        {
            Assert.Equal(new[] { "--app=http://127.0.0.1:4387" }, Launches(1));
            Assert.True(Answers(4387));
            launcher.Kill();
        }
        // Killing the launcher must also stop its server, so the port is polled until a connection
        // is refused.
        Pump(5000, () => !Answers(4387));
        Assert.False(Answers(4387));
    }

    [Fact]
    public void MenuOpensPagesAndExits()
    {
        using (var server = new LocalServer(4394))
        using (var reopen = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var tray = new StageTray(server, reopen))
        {
            var menu = Field<ContextMenuStrip>(tray, "menu");
            bool exited = false;
            tray.ThreadExit += delegate { exited = true; };
            string desk = "--app=" + server.Address;
            tray.OpenDesk();
            Assert.Equal(new[] { desk }, Launches(1));
            // Item 0 opens the desk again and item 1 opens the projector page under the same
            // address; item 3 must end the tray's thread.
            menu.Items[0].PerformClick();
            Assert.Equal(new[] { desk, desk }, Launches(2));
            menu.Items[1].PerformClick();
            Assert.Equal(new[] { desk, desk, desk + "/projector.html" }, Launches(3));
            menu.Items[3].PerformClick();
            Assert.True(exited);
        }
    }

    [Fact]
    public void ReopenSignalOpensTheDeskOnce()
    {
        using (var server = new LocalServer(4395))
        using (var reopen = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var tray = new StageTray(server, reopen))
        {
            reopen.Set();
            // Pumps for the full 1.5 seconds, since done never becomes true, so a second launch
            // from the one signal would have time to show up.
            Pump(1500, () => false);
            Assert.Equal(new[] { "--app=" + server.Address }, Launches(1));
        }
    }

    [Fact]
    public void ServerExitReportsAndEndsTheTray()
    {
        using (var server = new LocalServer(4396))
        using (var reopen = new EventWaitHandle(false, EventResetMode.AutoReset))
        using (var tray = new StageTray(server, reopen))
        using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            bool exited = false;
            string shown = null;
            tray.ThreadExit += delegate { exited = true; };
            // The report is a modal message box: this timer keeps ticking inside its loop and
            // closes it.
            closer.Tick += delegate
            {
                if (Application.OpenForms.Count == 0) return;
                shown = Application.OpenForms[0].Text;
                Application.OpenForms[0].Close();
            };
            closer.Start();
            // Ending the server's process must make the tray show its report and then exit.
            Field<Process>(server, "process").Kill();
            Pump(5000, () => exited);
            Assert.True(exited);
            Assert.Equal(Launcher.AppName, shown);
        }
    }

    // Runs the message loop, as Application.Run would, until done or the time is up.
    private static void Pump(int milliseconds, Func<bool> done)
    {
        var wait = Stopwatch.StartNew();
        // done is checked before each pass, so a condition that is already met returns at once.
        while (!done() && wait.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static T Field<T>(object owner, string name)
    {
        // Reads a private instance field by name; a wrong name makes GetField return null and the
        // call throw.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    private static bool Answers(int port)
    {
        try
        {
            // A completed TCP connect counts as answering; no HTTP request is sent.
            using (new TcpClient("127.0.0.1", port)) return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
