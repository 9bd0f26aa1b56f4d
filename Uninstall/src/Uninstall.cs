/*
 * Entry point of the maintenance tool. It checks the marker file in its own directory, takes a
 * session-local named mutex and refuses to go on if the mutex already exists, then asks the user
 * through MaintenanceForm what to do. Repair rewrites the shortcuts and the uninstall registry
 * values, and Modify starts the main executable. The remove path asks DataChoiceForm, runs Remove,
 * optionally runs RemoveLocalUserData, and finally starts a delayed cmd that deletes the whole
 * root. A single --test argument skips every dialog and profile change and runs only the file
 * removal under root.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

internal static class Uninstall
{
    [STAThread]
    public static int Main(string[] args)
    {
        string root = SafeFiles.Full(AppDomain.CurrentDomain.BaseDirectory);
        try
        {
            // Only exactly one argument equal to "--test" enables testing. Any other arguments
            // still show the dialogs, but errors then go to stderr.
            bool testing = args.Length == 1 && args[0] == "--test";
            // The comparison is exact with no trimming, so even a trailing newline in the marker
            // file stops the tool.
            if (File.ReadAllText(Path.Combine(root, ".adlirota-managed")) != Installer.Marker) throw new IOException("Kurulum işareti doğrulanamadı.");
            bool created;
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Local\\AdliRota-Satis-Desktop-User", out created))
            {
                // This throw comes before the try, so the finally's ReleaseMutex runs only when
                // this process created, and so owns, the mutex.
                if (!created) throw new IOException("Önce AdliRota'yı kapatın.");
                try
                {
                    if (!testing)
                    {
                        MaintenanceForm maintenance = new MaintenanceForm(); maintenance.ShowDialog();
                        if (maintenance.Action == MaintenanceAction.Cancel) return 0;
                        // The program is started through the shell with root as its working
                        // directory, and the tool returns at once without waiting.
                        if (maintenance.Action == MaintenanceAction.Modify) { Process.Start(new ProcessStartInfo(Path.Combine(root, "AdliRota.exe")) { UseShellExecute = true, WorkingDirectory = root }); return 0; }
                        if (maintenance.Action == MaintenanceAction.Repair) { Repair(root); MessageBox.Show("Kısayollar ve kurulum kayıtları onarıldı. Kullanıcı verileri korunmuştur.", "AdliRota Bakım", MessageBoxButtons.OK, MessageBoxIcon.Information); return 0; }
                        DataChoiceForm choice = new DataChoiceForm(); choice.ShowDialog();
                        if (choice.Choice == DataChoice.Cancel) return 0;
                        // The choice is captured first but acted on only after Remove, so user
                        // data is deleted after the program files.
                        bool deleteData = choice.Choice == DataChoice.DeleteSettings;
                        Remove(root, testing);
                        if (deleteData) RemoveLocalUserData();
                        MessageBox.Show(deleteData ? "Program ve yerel kullanıcı verileri kaldırıldı." : "Program kaldırıldı. Kullanıcı verileri korunuyor.", "AdliRota");
                        // Scheduled last because the command deletes the folder holding this
                        // executable; the message box above blocks until the user dismisses it.
                        ScheduleRootRemoval(root);
                        return 0;
                    }
                    Remove(root, testing);
                    return 0;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (Exception ex)
        {
            // With no arguments the user sees only the message; with any arguments the full
            // exception goes to stderr. Both give exit code 1.
            if (args.Length == 0) MessageBox.Show(ex.Message, "AdliRota Kaldır");
            else Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>
    /// Needs root free of links and both the executable and current.txt present. It then recreates
    /// the Start menu and desktop shortcuts, using the executable as the icon for all of them, and
    /// rewrites the uninstall registry values.
    /// </summary>
    private static void Repair(string root)
    {
        SafeFiles.NoLinks(root);
        string exe = Path.Combine(root, "AdliRota.exe"), icon = exe;
        if (!File.Exists(exe) || !File.Exists(Path.Combine(root, "current.txt"))) throw new IOException("Onarım için program dosyaları bulunamadı. Güncel setup dosyasını çalıştırın.");
        string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AdliRota");
        Directory.CreateDirectory(programs);
        Installer.Shortcut(Path.Combine(programs, "AdliRota.lnk"), exe, "", root, icon);
        Installer.Shortcut(Path.Combine(programs, "AdliRota kaldır.lnk"), Path.Combine(root, "AdliRota_Kaldir.exe"), "", root, icon);
        Installer.Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AdliRota.lnk"), exe, "", root, icon);
        // CreateSubKey opens or creates the key, so repair overwrites these values and leaves any
        // other values in the key alone.
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AdliRota"))
        {
            key.SetValue("DisplayName", "AdliRota");
            key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", icon);
            // The path is quoted so a root containing spaces stays one command.
            key.SetValue("UninstallString", "\"" + Path.Combine(root, "AdliRota_Kaldir.exe") + "\"");
            key.SetValue("NoModify", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }
    private static void RemoveLocalUserData()
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdliRotaSatis");
        // The allowed root is the local application data folder itself, so DeleteTree accepts only
        // a path inside it; a missing data folder makes DeleteTree return quietly.
        string parent = Path.GetDirectoryName(data);
        SafeFiles.DeleteTree(data, parent);
    }
    private static void ScheduleRootRemoval(string root)
    {
        // Embedded quotes are doubled before the whole path is wrapped in quotes.
        string quoted = "\"" + root.Replace("\"", "\"\"") + "\"";
        // The /d switch skips cmd AutoRun commands, and the two-second timeout gives this process
        // time to exit first. Using root's parent as the working directory keeps cmd from sitting
        // inside the folder it removes.
        Process.Start(new ProcessStartInfo("cmd.exe", "/d /c timeout /t 2 /nobreak >nul & rmdir /s /q " + quoted) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(root) });
    }

    /// <summary>
    /// Handles only release folders that hold both the marker with the exact text and a manifest;
    /// others are skipped untouched. For each one, it deletes the listed files, then the manifest,
    /// then the directories left empty.
    /// </summary>
    private static void Remove(string root, bool testing)
    {
        SafeFiles.NoLinks(root);
        string releases = Path.Combine(root, "releases");
        if (Directory.Exists(releases))
        {
            foreach (string r in Directory.GetDirectories(releases))
            {
                SafeFiles.NoLinks(r);
                string marker = Path.Combine(r, ".adlirota-release"), manifest = Path.Combine(r, "adlirota.check");
                if (!File.Exists(marker) || File.ReadAllText(marker) != Installer.Marker || !File.Exists(manifest)) continue;
                foreach (string path in File.ReadAllLines(manifest))
                {
                    // A line must be at least 67 characters long, and the text from index 66 on is
                    // the relative path. For example, a 70-character line yields its last four
                    // characters. One short line, including an empty one, stops the whole removal.
                    if (path.Length < 67) throw new IOException("Kaldırma listesi geçersiz.");
                    string full = SafeFiles.Child(r, path.Substring(66));
                    // Files that are already gone are passed over.
                    if (File.Exists(full)) File.Delete(full);
                }
                File.Delete(manifest);
                // A file the manifest did not list keeps its folder, and so r, from being deleted.
                CleanEmpty(r);
            }
        }
        // Test runs leave shortcuts and the registry alone.
        if (!testing)
        {
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AdliRota");
            foreach (string name in new string[] { "AdliRota.lnk", "Merkezi sunucuya bağlan.lnk", "SQLite kayıtlarını aktar.lnk", "AdliRota kaldır.lnk" })
            {
                string path = Path.Combine(programs, name); SafeFiles.NoLinks(path); if (File.Exists(path)) File.Delete(path);
            }
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AdliRota.lnk");
            SafeFiles.NoLinks(desktop); if (File.Exists(desktop)) File.Delete(desktop);
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AdliRota"))
            {
                // The key is deleted only when its InstallLocation matches this root, ignoring
                // case, so an entry for an install elsewhere survives. A missing value compares as
                // not equal.
                if (key != null && string.Equals((string)key.GetValue("InstallLocation"), root, StringComparison.OrdinalIgnoreCase))
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AdliRota", false);
            }
        }
        // The uninstaller executable is not in this list; outside test runs it goes with the
        // scheduled folder removal.
        foreach (string name in new string[] { "AdliRota.exe", "current.txt", ".adlirota-managed", "kurulum_testi.txt" })
        {
            string path = Path.Combine(root, name); SafeFiles.NoLinks(path); if (File.Exists(path)) File.Delete(path);
        }
    }
    /// <summary>
    /// Works bottom up: children first, so a parent sees itself empty afterwards. Reparse-point
    /// children are not entered, so they keep their parent non-empty. Directory.Delete here is not
    /// recursive.
    /// </summary>
    private static void CleanEmpty(string dir)
    {
        SafeFiles.NoLinks(dir);
        foreach (string child in Directory.GetDirectories(dir)) if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) CleanEmpty(child);
        if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
    }
}
