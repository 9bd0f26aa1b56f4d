/*
 * Path helpers that the repair and removal code send all file-system work through. Full normalises
 * a path, and NoLinks walks from a path up to its drive root, throwing on any existing reparse
 * point. Child turns a slash-separated relative name into a full path kept strictly under a root,
 * and DeleteTree removes a directory tree only inside an allowed root. Hash, HashFile and
 * AtomicText give lowercase SHA-256 hex digests and a write-to-temp-then-swap text write.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal static class SafeFiles
{
    internal static string Full(string path)
    {
        // The trailing separator is trimmed so "C:\a\" and "C:\a" compare equal, and appending one
        // separator gives exactly one.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    }

    internal static void NoLinks(string path)
    {
        // The walk stops when GetDirectoryName returns null at the drive root; paths that do not
        // exist are simply skipped.
        for (string item = Full(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            if ((Directory.Exists(item) || File.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Bağlantı/junction içeren kurulum yolu kullanılamaz: " + item);
        }
    }

    internal static string Child(string root, string relative, bool checkLinks = true)
    {
        // Only forward slashes may separate parts; backslashes, colons and a leading slash are
        // rejected.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains("\\") || relative.Contains(":") || relative.StartsWith("/")) throw new IOException("Paket yolu geçersiz.");
        string[] parts = relative.Split('/');
        foreach (string part in parts)
        {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("Paket dosya adı geçersiz.");
            // Device names are checked on the text before the first dot, so "con.txt" gives "CON"
            // and is rejected. "COM1" is rejected, while "COM0" passes.
            string name = part.Split('.')[0].ToUpperInvariant();
            if (name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" || (name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && name[3] >= '1' && name[3] <= '9')) throw new IOException("Aygıt adı paket yolu olarak kullanılamaz.");
        }
        string full = Full(Path.Combine(root, Path.Combine(parts)));
        // The appended separator stops root "C:\app" from accepting "C:\app2\x", and it also
        // rejects a result equal to the root itself.
        if (!full.StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Paket dizin dışına çıkıyor.");
        if (checkLinks) NoLinks(full);
        return full;
    }

    internal static string Hash(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException("stream");
        if (stream.CanSeek) stream.Position = 0;
        // The result is 64 lowercase hex characters without dashes. Seekable streams are rewound
        // first, so the hash covers the whole content.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    internal static string HashFile(string path)
    {
        using (FileStream stream = File.OpenRead(path)) return Hash(stream);
    }

    internal static void AtomicText(string path, string value)
    {
        NoLinks(path);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, value, new System.Text.UTF8Encoding(false));
        // File.Replace swaps the new content in when the target exists; otherwise the temp file is
        // moved into place.
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }

    internal static void DeleteTree(string path, string root)
    {
        string full = Full(path), allowedRoot = Full(root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Silme hedefi kurulum alanı dışında.");
        NoLinks(full);
        if (!Directory.Exists(full)) return;
        // Files are deleted before the subdirectories are entered, and the final non-recursive
        // Directory.Delete succeeds only once the folder is empty.
        foreach (string file in Directory.GetFiles(full)) { NoLinks(file); File.Delete(file); }
        foreach (string directory in Directory.GetDirectories(full)) DeleteTree(directory, root);
        Directory.Delete(full);
    }
}
