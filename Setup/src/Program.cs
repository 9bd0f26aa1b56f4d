/*
 * Starts the selected release's bundled Python program, allowing only one copy at a time. Main
 * takes a named mutex and reads the release path from current.txt, then resolves it through
 * SafeFiles.Child. Unless this is a plain start with no user data yet, it calls Verify to hash the
 * critical files. It then runs Python with the mode argument and returns the child's exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("6.0.68.0")]

static class Launcher {
    /// <summary>
    /// Expected lowercase SHA-256 hex of obriren.code; Verify compares that file against this
    /// value instead of its hash-list entry, and also when the list has no row for it.
    /// </summary>
    internal const string ProtectedCodeHash = "29c3c9a6b2553bf8a446adef877129b988a245174a3f30518a2b6680911da07e";

	/// <summary>
	/// Each hash-list row is 64 hex characters, two spaces, then a slash-separated relative path. A
	/// repeated path makes Dictionary.Add throw. Only the four critical files below are hashed, and
	/// a link on any of them is rejected.
	/// </summary>
	internal static void Verify(string release){
		SafeFiles.NoLinks(release);
		var manifest=SafeFiles.Child(release,"obriren.check",true);
		if(!File.Exists(manifest))throw new IOException("Program bütünlük kaydı bulunamadı.");
		var allowed=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		foreach(var row in File.ReadAllLines(manifest)){
			if(row.Length<67||row.Substring(64,2)!="  ")throw new IOException("Program listesi geçersiz.");
			var p=SafeFiles.Child(release,row.Substring(66),false);
			allowed.Add(p,row.Substring(0,64));
		}
		CheckExtras(new DirectoryInfo(release),allowed);
		var code=SafeFiles.Child(release,"obriren.code",false);
		if(File.Exists(code)&&!allowed.ContainsKey(code))allowed.Add(code,ProtectedCodeHash);
		foreach(var item in allowed){
			// Turns the full path back into a lowercase slash path, e.g.
			// release\runtime\python.exe becomes runtime/python.exe, so it can match the fixed
			// names.
			var rel=item.Key.Substring(release.Length+1).Replace('\\','/').ToLowerInvariant();
			bool critical=rel=="obriren.code"||rel=="obriren_baslat.pyc"||rel=="runtime/python.exe"||rel=="runtime/pythonw.exe";
			if(!critical)continue;
			if((File.GetAttributes(item.Key)&FileAttributes.ReparsePoint)!=0)throw new IOException("Bağlantılı program dosyası kullanılamaz.");
			var expected=rel=="obriren.code"?ProtectedCodeHash:item.Value;
			if(SafeFiles.HashFile(item.Key)!=expected)throw new IOException("Kritik program dosyası değiştirilmiş: "+Path.GetFileName(item.Key));
		}
	}

	/// <summary>
	/// Recurses through the tree and throws on any link, or on a code-like file whose full path is
	/// not a key in allowed; other extensions pass unchecked.
	/// </summary>
	internal static void CheckExtras(DirectoryInfo dir,Dictionary<string,string> allowed){
		if((dir.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Bağlantılı program klasörü kullanılamaz.");
		foreach(var child in dir.EnumerateFileSystemInfos()){
			var attrs=child.Attributes;
			if((attrs&FileAttributes.ReparsePoint)!=0)throw new IOException("Bağlantılı program dosyası kullanılamaz.");
			if((attrs&FileAttributes.Directory)!=0)CheckExtras((DirectoryInfo)child,allowed);
			else{
				var ext=child.Extension.ToLowerInvariant();
				if((ext==".py"||ext==".pyc"||ext==".pyd"||ext==".dll"||ext==".exe"||ext==".pth"||ext==".zip")&&!allowed.ContainsKey(child.FullName))throw new IOException("Tanımsız program dosyası: "+child.Name);
			}
		}
	}

	[STAThread] public static int Main(string[] args){
		var root=AppDomain.CurrentDomain.BaseDirectory;
		bool created;
		// Test modes use their own mutex name, so a self-test can run beside an open desktop copy;
		// a second copy of the same kind exits with 2.
		using(var instance=new Mutex(true,args.Length==1&&(args[0]=="--self-test"||args[0]=="--smoke-test")?"Local\\ObriRen-Satis-Self-Test":"Local\\AdliRota-Satis-Desktop-User",out created)){
			if(!created){MessageBox.Show("ObriRen zaten açık. Önce açık pencereyi kapatın.","ObriRen");return 2;}
			try{
				var current=File.ReadAllText(Path.Combine(root,"current.txt")).Trim();
				// The path must stay under releases/ in slash form; Child then checks each segment
				// again.
				if(!current.StartsWith("releases/",StringComparison.Ordinal)||current.Contains("..")||current.Contains("\\")||current.Contains(":"))throw new IOException("Kurulum yolu geçersiz.");
				var release=SafeFiles.Child(root,current,true);
				var mode=args.Length>0?args[0]:"";
				if(mode!=""&&mode!="--client"&&mode!="--migrate"&&mode!="--self-test"&&mode!="--smoke-test")throw new IOException("Geçersiz başlatma seçeneği.");
				var local=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AdliRotaSatis");
				// Hashing is skipped only on a plain start while none of the three user-data files
				// exists; any mode argument always forces Verify.
				bool noData=mode==""&&!File.Exists(Path.Combine(local,"hukuk.db"))&&!File.Exists(Path.Combine(local,"obriren_database.enc"))&&!File.Exists(Path.Combine(local,"office_location.json"));
				if(!noData)Verify(release);
				var python=Path.Combine(release,"runtime",(mode=="--self-test"||mode=="--smoke-test")?"python.exe":"pythonw.exe");
				var script=Path.Combine(release,"ObriRen_Baslat.pyc");
				// -I isolates Python from user site and environment settings, and -B stops
				// bytecode writing; the mode goes on to the script unchanged.
				var info=new ProcessStartInfo(python,"-I -B \""+script+"\" "+mode);
				info.UseShellExecute=false;info.CreateNoWindow=true;info.WorkingDirectory=release;
				info.EnvironmentVariables["OBRIREN_DATA_HOME"]=local;
				using(var p=Process.Start(info)){p.WaitForExit();return p.ExitCode;}
			}catch(Exception ex){
				// Test modes report on standard error, while a desktop start shows a dialog; both
				// return 1.
				if(args.Length==1&&(args[0]=="--self-test"||args[0]=="--smoke-test")){Console.Error.WriteLine(ex.Message);return 1;}
				MessageBox.Show(ex.Message+"\nKurulum dosyasını yeniden çalıştırın.","ObriRen",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;
			}finally{instance.ReleaseMutex();}
		}
	}
}
