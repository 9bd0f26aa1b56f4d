/*
 * Path helpers that keep package paths inside a root and refuse Windows links. Child validates and
 * resolves a relative path, NoLinks checks every ancestor for reparse points, and Hash and
 * HashFile produce the lowercase SHA-256 hex used in hash lists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class SafeFiles {
	/// <summary>
	/// Drops the trailing separator so prefix checks compare one form, e.g. C:\app\ and C:\app.
	/// </summary>
	internal static string Full(string path){return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);}
	internal static void NoLinks(string path){
		// Climbs from the path to the drive root and skips parts that do not exist.
		for(var d=Full(path);!string.IsNullOrEmpty(d);d=Path.GetDirectoryName(d))
			if((Directory.Exists(d)||File.Exists(d))&&(File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)throw new IOException("Bağlantı/junction içeren kurulum yolu kullanılamaz: "+d);
	}
	internal static string Child(string root,string relative,bool checkLinks=true){
		if(String.IsNullOrWhiteSpace(relative)||relative.Contains("\\")||relative.Contains(":")||relative.StartsWith("/"))throw new IOException("Paket yolu geçersiz.");
		var parts=relative.Split('/');
		foreach(var part in parts){
			if(part.Length==0||part=="."||part==".."||part.EndsWith(" ")||part.EndsWith(".")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new IOException("Paket dosya adı geçersiz.");
			// Device names are matched on the text before the first dot, so nul.txt or COM1.log is
			// rejected like NUL.
			var upper=part.Split('.')[0].ToUpperInvariant();
			if(upper=="CON"|| upper=="PRN"|| upper=="AUX"|| upper=="NUL"||(upper.Length==4&&(upper.StartsWith("COM")||upper.StartsWith("LPT"))&&upper[3]>='1'&&upper[3]<='9'))throw new IOException("Aygıt adı paket yolu olarak kullanılamaz.");
		}
		var full=Full(Path.Combine(root,Path.Combine(parts)));
		// The added separator keeps a sibling such as C:\app2 from passing as inside C:\app.
		if(!full.StartsWith(Full(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Paket dizin dışına çıkıyor.");
		if(checkLinks)NoLinks(full);
		return full;
	}
	internal static string Hash(Stream stream){
		if(stream==null)throw new ArgumentNullException("stream");
		// Rewinds seekable streams so the whole content is hashed; the result is 64 lowercase hex
		// characters.
		if(stream.CanSeek)stream.Position=0;
		using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
	}
	internal static string HashFile(string path){using(var fs=File.OpenRead(path))return Hash(fs);}
	internal static void AtomicText(string path,string value){
		NoLinks(path);
		// The temporary file sits beside the target, so Replace or Move stays in one folder.
		var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
		File.WriteAllText(tmp,value,new UTF8Encoding(false));
		if(File.Exists(path))File.Replace(tmp,path,null);
		else File.Move(tmp,path);
	}
	internal static void DeleteTree(string path,string root){
		var full=Full(path);var boundary=Full(root)+Path.DirectorySeparatorChar;
		if(!full.StartsWith(boundary,StringComparison.OrdinalIgnoreCase))throw new IOException("Silme hedefi kurulum alanı dışında.");
		NoLinks(full);
		if(!Directory.Exists(full))return;
		// Recursion checks each subfolder against the root and for links before it is deleted.
		foreach(var f in Directory.GetFiles(full)){NoLinks(f);File.Delete(f);}
		foreach(var d in Directory.GetDirectories(full))DeleteTree(d,root);
		Directory.Delete(full);
	}
}
