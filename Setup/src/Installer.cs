/*
 * Installs the packaged application into a per-user folder, as a new release. The embedded zip is
 * checked and unpacked into a fresh folder under "releases". The launcher and uninstaller are then
 * copied into the root, and the root is pointed at the new release. Only after that are older
 * releases removed and the shell integration written. Install holds a named mutex around
 * InstallCore, and Main sends command-line modes straight to Install or opens SetupForm. Extract,
 * CopyResource and CleanupSupersededReleases depend on SafeFiles for path checks, hashing and
 * deletion.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.InteropServices;
internal static class Installer {
    internal const string Version = "6.0.68";
    internal const string Marker = "ADLIROTA-MANAGED-SETUP-v1";
    /// <summary>
    /// The expected hash of the whole adlirota.check entry inside the payload, compared
    /// case-insensitively in Extract. It ties the per-file manifest to this build, so a changed
    /// manifest stops the install before any file is written.
    /// </summary>
    internal const string IntegrityHash = "0f51db6bf426205d1dac650edf2917eb6cf4fa796a070c502205d70989fdb4ba";
    internal static string LastLog;
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern void SHChangeNotify(uint eventId, uint flags, string item, IntPtr unused);
    /// <summary>
    /// Default install root under the user's local application data, so no machine-wide rights are
    /// needed.
    /// </summary>
    internal static string UserRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "AdliRota Satis"); } }
    /// <summary>
    /// Returns null when the folder is missing or holds no launcher. AdliRota.exe wins outright;
    /// otherwise the most recently written AdliRota_*.exe that does not start with AdliRota_Kaldir_
    /// is chosen.
    /// </summary>
    internal static string FindLauncher(string root) {
        if (!Directory.Exists(root)) return null;
        string launcher = Path.Combine(root, "AdliRota.exe");
        if (File.Exists(launcher)) return launcher;
        var files = Array.FindAll(Directory.GetFiles(root, "AdliRota_*.exe"), delegate(string p) {
            var f = Path.GetFileName(p);
            return !f.StartsWith("AdliRota_Kaldir_", StringComparison.OrdinalIgnoreCase);
        });
        if (files.Length == 0) return null;
        // The comparison is reversed (b against a), so the array is sorted newest first and
        // files[0] is the latest write.
        Array.Sort(files, delegate(string a, string b) { return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)); });
        return files[0];
    }
    /// <summary>
    /// Runs three passes over the archive: it validates every entry, then verifies the manifest,
    /// then writes and hashes each file. Any error or cancellation throws, and partly written files
    /// stay in target for the caller to remove.
    /// </summary>
    internal static void Extract(string target, Action<int,string> progress, Func<bool> cancelled = null) {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (s == null) throw new IOException("Kurulum paketi bulunamadı.");
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) {
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                // This first pass writes nothing. It rejects unsafe or duplicate destination paths
                // and oversized content before any disk change.
                foreach (ZipArchiveEntry e in zip.Entries) {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException("Kurulum kullanıcı tarafından iptal edildi.");
                    // Duplicates are compared after SafeFiles.Child, case-insensitively, so two
                    // names mapping to one file are refused. Limits are 2 GiB in total
                    // (2147483648) and 512 MiB per entry (536870912), counted from the declared
                    // uncompressed sizes.
                    string p=SafeFiles.Child(target,e.FullName,true); if(!names.Add(p)) throw new IOException("Pakette yinelenen dosya."); total+=e.Length; if(total>2147483648L||e.Length>536870912L) throw new IOException("Paket boyutu sınırı aşıldı.");
                }
                var expected = new Dictionary<string,string>(StringComparer.Ordinal);
                ZipArchiveEntry check = zip.GetEntry("adlirota.check");
                if (check == null) throw new IOException("Paket bütünlük kaydı bulunamadı.");
                // The check entry is opened twice because hashing consumes this first stream. The
                // reader below needs a fresh one.
                using (Stream checkStream = check.Open()) {
                    string packageHash = SafeFiles.Hash(checkStream);
                    if (!string.Equals(packageHash, IntegrityHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Kurulum paketi doğrulanamadı. Dosyayı yeniden indirip tekrar deneyin.");
                }
                using (StreamReader r = new StreamReader(check.Open(), Encoding.UTF8)) {
                    string line;
                    while ((line = r.ReadLine()) != null) {
                        // Each line must be a 64-character hex digest, two spaces, then the entry
                        // name, so 67 is the shortest valid line (a one-character name). For
                        // example, "<64 hex>  bin/app.dll" maps "bin/app.dll" to that digest. A
                        // name listed twice makes Dictionary.Add throw.
                        if (line.Length < 67 || line.Substring(64, 2) != "  ") throw new IOException("Paket bütünlük kaydı geçersiz.");
                        expected.Add(line.Substring(66), line.Substring(0, 64));
                    }
                }
                if (expected.Count == 0) throw new IOException("Paket bütünlük kaydı boş.");
                int count = 0;
                byte[] buffer = new byte[1 << 17];
                // Second pass: each entry is copied and hashed in one read loop, sharing a 128 KiB
                // buffer, so no file is read twice.
                foreach (ZipArchiveEntry e in zip.Entries) {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException("Kurulum kullanıcı tarafından iptal edildi.");
                    string dest = SafeFiles.Child(target, e.FullName, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream input = e.Open())
                    using (FileStream output = new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None,1<<17,FileOptions.SequentialScan))
                    using (var sha = SHA256.Create()) {
                        int read;
                        while ((read = input.Read(buffer,0,buffer.Length)) > 0) {
                            if(cancelled!=null&&cancelled()) throw new OperationCanceledException("Kurulum kullanıcı tarafından iptal edildi.");
                            output.Write(buffer,0,read); sha.TransformBlock(buffer,0,read,null,0);
                        }
                        sha.TransformFinalBlock(new byte[0],0,0);
                        string hash = BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();
                        string required;
                        // The two manifest files are exempt from this check. Every other entry
                        // must appear in the manifest with an identical lowercase digest, or
                        // extraction stops at that entry.
                        if (e.FullName != "adlirota.check" && e.FullName != "FILES.sha256" && (!expected.TryGetValue(e.FullName,out required) || hash != required)) throw new IOException("Dosya doğrulanamadı: " + e.FullName);
                    }
                    // Progress is reported every 50 entries and spans 5 to 70. For example, 100 of
                    // 500 entries gives 5 + (int)(65.0*100/500) = 18.
                    if ((++count % 50) == 0) progress((5+(int)(65.0*count/zip.Entries.Count)), "Dosyalar hazırlanıyor ve doğrulanıyor…");
                }
            }
        }
    }
    /// <summary>
    /// Writes the embedded resource to a uniquely named temp file beside the destination first, so
    /// a failed copy never leaves a half-written launcher.
    /// </summary>
    internal static void CopyResource(string name, string destination) {
        SafeFiles.NoLinks(destination);
        string temporaryFile = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (FileStream output = File.Create(temporaryFile)) {
            input.CopyTo(output);
        }
        if (!File.Exists(destination)) { File.Move(temporaryFile, destination); return; }
        Exception replaceFailure = null;
        // Replacing a launcher that is in use can fail briefly. Four tries wait 180, 360, 540 and
        // 720 ms, about 1.8 s in total.
        for (int attempt = 0; attempt < 4; attempt++) {
            try { File.Replace(temporaryFile, destination, null); return; }
            catch (IOException error) { replaceFailure = error; Thread.Sleep(180 * (attempt + 1)); }
            catch (UnauthorizedAccessException error) { replaceFailure = error; Thread.Sleep(180 * (attempt + 1)); }
        }
        // The last resort clears attributes, deletes and moves. If that fails too, the temp file
        // is removed and the first replace error is preferred as the inner exception.
        try { File.SetAttributes(destination, FileAttributes.Normal); File.Delete(destination); File.Move(temporaryFile, destination); }
        catch (Exception finalError) {
            try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); } catch {}
            throw new IOException("Kurulum başlatıcısı güncellenemedi. Açık AdliRota pencerelerini kapatıp kurulumu yeniden çalıştırın.", replaceFailure ?? finalError);
        }
    }
    /// <summary>
    /// Rewrites the .lnk only when target, arguments, working folder or icon differ. This avoids
    /// touching unchanged shortcuts and sending needless shell notifications.
    /// </summary>
    internal static void Shortcut(string path, string exe, string args, string root, string icon) {
        SafeFiles.NoLinks(path);
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic link = shell.CreateShortcut(path);
        try {
        bool reusable=File.Exists(path)&&string.Equals(Convert.ToString(link.TargetPath),exe,StringComparison.OrdinalIgnoreCase)&&Convert.ToString(link.Arguments)==args&&string.Equals(Convert.ToString(link.WorkingDirectory),root,StringComparison.OrdinalIgnoreCase)&&string.Equals(Convert.ToString(link.IconLocation),icon+",0",StringComparison.OrdinalIgnoreCase);
        if (reusable) return;
        link.TargetPath = exe; link.Arguments = args; link.WorkingDirectory = root; link.IconLocation = icon + ",0"; link.Description = "AdliRota"; link.Save();
        // Tells the shell the shortcut at this path changed, so Explorer shows the new target and
        // icon.
        SHChangeNotify(0x2000, 5, path, IntPtr.Zero);
        } finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Deletes .lnk files on the desktop and in the Start menu AdliRota folder. It removes only
    /// those whose target mentions AdliRota and is not the given launcher path.
    /// </summary>
    internal static void RemoveLegacyShortcuts(string canonicalLauncher) {
        string[] dirs = new string[]{
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AdliRota")
        };
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        try {
            foreach (string dir in dirs) {
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*.lnk")) {
                    dynamic link = null;
                    try {
                        link = shell.CreateShortcut(file);
                        string target = (Convert.ToString(link.TargetPath) ?? "");
                        if (target.IndexOf("AdliRota", StringComparison.OrdinalIgnoreCase)>=0
                            && !string.Equals(target, canonicalLauncher, StringComparison.OrdinalIgnoreCase)) {
                            // The COM link is released and nulled before deletion, so the finally
                            // block does not release it twice.
                            Marshal.FinalReleaseComObject(link); link = null;
                            File.Delete(file);
                        }
                    } catch {
                        // Foreign shortcut is not disturbed. Canonical AdliRota shortcuts are refreshed below.
                    } finally { if (link != null) Marshal.FinalReleaseComObject(link); }
                }
            }
        } finally { Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Deletes every release folder except the current one, but only when it holds a
    /// .adlirota-release file whose text equals Marker exactly and an adlirota.check file. Unknown
    /// folders are left alone.
    /// </summary>
    internal static void CleanupSupersededReleases(string releases, string currentRelease) {
        SafeFiles.NoLinks(releases);
        foreach (string old in Directory.GetDirectories(releases)) {
            if (string.Equals(SafeFiles.Full(old), SafeFiles.Full(currentRelease), StringComparison.OrdinalIgnoreCase)) continue;
            SafeFiles.NoLinks(old);
            string marker = Path.Combine(old, ".adlirota-release"), check = Path.Combine(old, "adlirota.check");
            if (File.Exists(marker) && File.ReadAllText(marker) == Marker && File.Exists(check)) SafeFiles.DeleteTree(old, releases);
        }
    }
    /// <summary>
    /// A second run while the per-user mutex is held is refused. Test mode uses a random mutex
    /// name, so test installs never block each other or a real install.
    /// </summary>
    internal static string Install(string root, bool test, Action<int,string> progress, Func<bool> cancelled = null) {
        bool created;
        string mutexName = test ? "Local\\AdliRota-Satis-Installer-Test-" + Guid.NewGuid().ToString("N") : "Local\\AdliRota-Satis-Desktop-User";
        using (Mutex mutex = new Mutex(true, mutexName, out created)) {
            if (!created) throw new IOException("Kurulumdan önce açık AdliRota pencerelerini kapatın.");
            try { return InstallCore(root, test, progress, cancelled); }
            finally { mutex.ReleaseMutex(); }
        }
    }
    internal static string InstallCore(string root, bool test, Action<int,string> progress, Func<bool> cancelled = null) {
        root = SafeFiles.Full(root);
        SafeFiles.NoLinks(root);
        // Refuses to install directly into a drive root or the user profile folder. Those would
        // make the root's files and releases folder mix with unrelated content.
        if (root == Path.GetPathRoot(root).TrimEnd('\\') || root.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Kurulum için ayrı bir klasör seçin.");
        Directory.CreateDirectory(root);
        string releases = Path.Combine(root, "releases");
        SafeFiles.NoLinks(releases); Directory.CreateDirectory(releases);
        // Each install extracts into a new folder named "r" plus 8 hex digits, so a running
        // release is never overwritten.
        string tmpRelease = Path.Combine(releases, "r" + Guid.NewGuid().ToString("N").Substring(0,8));
        Directory.CreateDirectory(tmpRelease);
        bool installed = false;
        try {
            Extract(tmpRelease, progress, cancelled);

            progress(82, "Başlatıcılar hazırlanıyor…");
            string exe = Path.Combine(root, "AdliRota.exe");
            string uninstall = Path.Combine(root, "AdliRota_Kaldir.exe");
            CopyResource("launcher.exe", exe);
            CopyResource("uninstall.exe", uninstall);
            // Publish only after every selected directory and shared file is complete.
            SafeFiles.AtomicText(Path.Combine(root, ".adlirota-managed"), Marker);
            SafeFiles.AtomicText(Path.Combine(root, "current.txt"), "releases/" + Path.GetFileName(tmpRelease));
            // From this point the new release is live, so later failures no longer delete
            // tmpRelease.
            installed=true; CleanupSupersededReleases(releases, tmpRelease);

            if (!test) {
                // Shortcut, registry and state-file failures are written to
                // kurulum_kisayol_uyarisi.txt and do not fail the install, because the files are
                // already in place.
                try {
                    string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AdliRota");
                    SafeFiles.NoLinks(startMenu); Directory.CreateDirectory(startMenu);
                    string icon = exe;
                    RemoveLegacyShortcuts(exe);
                    Shortcut(Path.Combine(startMenu, "AdliRota.lnk"), exe, "", root, icon);
                    Shortcut(Path.Combine(startMenu, "Merkezi sunucuya bağlan.lnk"), exe, "--client", root, icon);
                    Shortcut(Path.Combine(startMenu, "SQLite kayıtlarını aktar.lnk"), exe, "--migrate", root, icon);
                    Shortcut(Path.Combine(startMenu, "AdliRota kaldır.lnk"), uninstall, "", root, icon);
                    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AdliRota.lnk"), exe, "", root, icon);
                    // Registers under HKCU only, matching the per-user install; UninstallString is
                    // quoted because the path may contain spaces.
                    using (RegistryKey uk = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AdliRota")) {
                        uk.SetValue("DisplayName", "AdliRota");
                        uk.SetValue("DisplayVersion", Version);
                        uk.SetValue("Publisher", "Kuzey Teknoloji");
                        uk.SetValue("InstallLocation", root);
                        uk.SetValue("DisplayIcon", icon);
                        uk.SetValue("UninstallString", "\"" + uninstall + "\"");
                        uk.SetValue("NoModify", 0, RegistryValueKind.DWord);
                        uk.SetValue("NoRepair", 0, RegistryValueKind.DWord);
                    }
                    string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdliRotaSatis");
                    SafeFiles.NoLinks(state); Directory.CreateDirectory(state);
                    SafeFiles.AtomicText(Path.Combine(state,"install_location.txt"), root);
                } catch (Exception shortcutErr) {
                    try { File.WriteAllText(Path.Combine(root, "kurulum_kisayol_uyarisi.txt"), shortcutErr.ToString(), new UTF8Encoding(false)); } catch {}
                }
            }
            File.WriteAllText(Path.Combine(root, "kurulum_testi.txt"), LastLog, new UTF8Encoding(false));
            progress(100, "Kurulum tamamlandı.");
            return root;
        } catch (OperationCanceledException) {
            if (!installed) SafeFiles.DeleteTree(tmpRelease, releases);
            throw;
        } catch (Exception error) {
            try { File.WriteAllText(Path.Combine(root, "kurulum_hatasi.txt"), error.ToString(), new UTF8Encoding(false)); } catch {}
            if (!installed) SafeFiles.DeleteTree(tmpRelease, releases);
            throw;
        }
    }

    [STAThread] public static int Main(string[] args) {
        try {
            // "--install <folder>" runs a full install and prints progress to the console.
            // "--test-install <folder>" skips shell integration and prints nothing.
            if (args.Length == 2 && args[0] == "--install") {
                Install(args[1], false, delegate(int a, string b){Console.WriteLine(a+" "+b);}, null);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--test-install") {
                Install(args[1], true, delegate(int a, string b){}, null);
                return 0;
            }
            // Checks that SafeFiles.Child rejects each unsafe relative path with an IOException.
            // Exit code 9 means one was accepted.
            if (args.Length == 1 && args[0] == "--path-tests") {
                string root=Path.Combine(Path.GetTempPath(),"AdliRota-path-tests");
                string[] bad=new string[]{"../evil","a/../../evil","C:/evil","a\\b","/evil","a./b","a//b","CON.txt","x/LPT1"};
                foreach (string value in bad) {
                    bool rejected=false;
                    try { SafeFiles.Child(root,value,true); } catch (IOException) { rejected=true; }
                    if (!rejected) return 9;
                }
                return 0;
            }
            bool newInstaller;
            // Only one setup window per user session. A second launch exits at once with code 0.
            using (Mutex installerMutex = new Mutex(true, "Local\\AdliRota-Satis-Setup-UI", out newInstaller)) {
                if (!newInstaller) return 0;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
                return 0;
            }
        } catch (Exception error) {
            // Command-line runs report failures through a temp diagnostic file, stderr and exit
            // code 1. An interactive run shows a message box instead.
            if (args.Length > 0) {
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "AdliRota_setup_diagnostic.txt"), error.ToString(), new UTF8Encoding(false)); } catch {}
                Console.Error.WriteLine(error.ToString());
                return 1;
            }
            MessageBox.Show(error.Message, "AdliRota Kurulum", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
