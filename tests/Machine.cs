/*
 * One user's machine for a test: a temporary HOME (so LocalApplicationData is HOME/.local/share), a
 * temporary working folder, and stubs/ first on PATH. The built programs in out/ run under Mono
 * as a user starts them. Screen clicks the real windows on the X display that xvfb-run gives.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class Machine : IDisposable {
    internal static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    internal static readonly string Setup = Path.Combine(Repo, "out", "Setup", "AdliRota_Setup.exe");
    internal readonly string Dir = Directory.CreateTempSubdirectory("adlirota-test-").FullName;
    internal string Home => Path.Combine(Dir, "home");
    internal string Work => Path.Combine(Dir, "work");
    internal string Data => Path.Combine(Home, ".local", "share", "AdliRotaSatis");
    readonly List<Process> started = new();

    internal Machine() { Directory.CreateDirectory(Home); Directory.CreateDirectory(Work); }

    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "net48.props")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

    internal Process Start(string exe, params string[] args) {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = Work, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["HOME"] = Home;
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + info.Environment["PATH"];
        var process = Process.Start(info);
        started.Add(process);
        return process;
    }

    /// <summary>Waits for the program and for whatever it started on its output, such as the runtime stand-in.</summary>
    internal static (int Code, string Out, string Err) Finish(Process process) {
        var output = process.StandardOutput.ReadToEndAsync();
        var err = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(30000), "the program did not end");
        return (process.ExitCode, output.Result, err.Result);
    }

    internal (int Code, string Out, string Err) Run(string exe, params string[] args) => Finish(Start(exe, args));

    internal string Install(string name = "app") {
        var root = Path.Combine(Dir, name);
        var run = Run(Setup, "--test-install", root);
        Assert.True(run.Code == 0, run.Err);
        return root;
    }

    internal static string Release(string root) => Path.Combine(root, File.ReadAllText(Path.Combine(root, "current.txt")));

    /// <summary>Every file and folder under the test's folder, to show that nothing changed.</summary>
    internal string[] Snapshot() => Directory.GetFileSystemEntries(Dir, "*", SearchOption.AllDirectories).Order().ToArray();

    /// <summary>Ends what a failed test left open, so that no window of it stays for the next test.</summary>
    public void Dispose() {
        foreach (var process in started) if (!process.HasExited) process.Kill(true);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

static class Screen {
    /// <summary>
    /// The top-level window whose title starts with the given ASCII text (xdotool's patterns miss
    /// the Turkish letters); Mono gives each control a window of its own, so deeper ones are skipped.
    /// </summary>
    internal static string Window(string title) {
        var search = Process.Start(new ProcessStartInfo("timeout", "20 xdotool search --sync --maxdepth 1 --onlyvisible --name \"^" + title + "\"") { RedirectStandardOutput = true });
        var found = search.StandardOutput.ReadToEnd().Split('\n')[0];
        search.WaitForExit();
        Assert.True(found != "", "no window " + title);
        return found;
    }

    /// <summary>Clicks at a point of the window's client area, as laid out in the form's code.</summary>
    internal static void Click(string window, int x, int y) {
        Process.Start("xdotool", "mousemove --window " + window + " " + x + " " + y + " click 1").WaitForExit();
        Thread.Sleep(300);
    }

    internal static void Enter(string window) => Process.Start("xdotool", "windowfocus --sync " + window + " key Return").WaitForExit();

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
    [DllImport("libX11.so.6")] static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] xevent);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

    /// <summary>
    /// The title-bar X: Xvfb runs no window manager, so the test sends the WM_DELETE_WINDOW message
    /// that one sends for that click (an XClientMessageEvent laid out in 24 longs).
    /// </summary>
    internal static void CloseWithX(string window) {
        var display = XOpenDisplay(null);
        var xevent = new long[24];
        xevent[0] = 33; xevent[4] = long.Parse(window); xevent[5] = XInternAtom(display, "WM_PROTOCOLS", false);
        xevent[6] = 32; xevent[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
        XSendEvent(display, xevent[4], false, 0, xevent);
        XCloseDisplay(display);
    }
}
