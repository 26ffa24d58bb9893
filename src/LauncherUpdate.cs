/*
 * Fetches a signed release manifest, stages a newer launcher executable under the user directory,
 * and hands off to a separate helper process that swaps it into place. Stage downloads and
 * verifies the manifest and executable, and Apply extracts the embedded helper. Apply then starts
 * it with the version, its own process id, the install root and a random token, and waits for that
 * token's file to appear. The helper's Main takes a lock and calls Run, which re-validates the
 * staged files and, if the root is not writable, relaunches itself elevated as a worker. Run then
 * waits for the old launcher to exit, replaces the executable while keeping a backup, probes the
 * new one, and rolls back on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class LauncherUpdate {
  public const string Version = "0.1.30";
  const string Origin = "https://release-host.example/";

  /// <summary>
  /// Checks the RSA SHA-256 signature over the exact manifest bytes before parsing them. The
  /// descriptor is accepted only if the version is three dot-separated groups of one to three
  /// digits, the path equals launcher/&lt;version&gt;/Launcher.exe, sha256 is 64 lowercase hex
  /// characters, and size is between 100000 and 33554432 bytes. Any failure throws
  /// InvalidDataException, and Run calls this again on the saved copies.
  /// </summary>
  public static LauncherDescriptor Validate(byte[] raw, byte[] signature) {
    if (raw.Length>8192) throw new InvalidDataException("Слишком большой манифест.");
    using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()) {
      rsa.PersistKeyInCsp=false; rsa.FromXmlString(Engine.Resource("release-public.xml"));
      if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Подпись обновления не совпадает.");
    }
    LauncherDescriptor d=Engine.Json.Deserialize<LauncherDescriptor>(Encoding.UTF8.GetString(raw));
    if (d==null || d.version==null || !Regex.IsMatch(d.version,"^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$") || d.path!="launcher/"+d.version+"/Launcher.exe" || d.sha256==null || !Regex.IsMatch(d.sha256,"^[a-f0-9]{64}$") || d.size<100000 || d.size>33554432) throw new InvalidDataException("Некорректное обновление лаунчера.");
    return d;
  }
  /// <summary>
  /// Reads in 64 KiB chunks and throws once the running total would pass limit, so an oversized
  /// body is never fully buffered; redirects and caching are off, and the certificate callback
  /// accepts only a present certificate with no policy errors.
  /// </summary>
  static byte[] Download(string relative,int limit) {
    var req=Engine.Request(Origin+relative); req.AllowAutoRedirect=false; req.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
    req.ServerCertificateValidationCallback=(sender,certificate,chain,errors) => certificate!=null && errors==System.Net.Security.SslPolicyErrors.None;
    using (var response=req.GetResponse()) using (Stream s=response.GetResponseStream()) using (MemoryStream m=new MemoryStream()) { byte[] b=new byte[65536]; int n; while((n=s.Read(b,0,b.Length))>0){ if(m.Length+n>limit) throw new InvalidDataException("Превышен размер обновления."); m.Write(b,0,n);} return m.ToArray(); }
  }
  public static string Stage() {
    byte[] raw=Download("launcher/stable.json",8192), sig=Download("launcher/stable.sig",1024);
    LauncherDescriptor d=Validate(raw,sig);
    // Returns null when the signed version is not newer; for example, 0.1.30 against the built-in
    // 0.1.30 leaves nothing to stage.
    if(new Version(d.version)<=new Version(Version)) return null;
    string dir=Engine.SafePath(Engine.UserDir,"updates/"+d.version); Directory.CreateDirectory(dir);
    // A version recorded by Run's rollback is refused here, so a build that failed its probe is
    // not staged again while that file names it.
    string failed=Path.Combine(Engine.UserDir,"updates","failed-version.txt"); if(File.Exists(failed) && File.ReadAllText(failed)==d.version) throw new IOException("Предыдущий запуск этой версии не удался. Сохранена рабочая версия.");
    // The manifest size caps the download, and the bytes go to a .part file first, so a bad file
    // never takes the final name.
    byte[] exe=Download(d.path,(int)d.size); string target=Path.Combine(dir,"Launcher.exe"); File.WriteAllBytes(target+".part",exe);
    if(exe.Length!=d.size || Engine.Hash(target+".part")!=d.sha256){ File.Delete(target+".part"); throw new InvalidDataException("Файл обновления повреждён."); }
    // File.Replace needs an existing destination, which is why a first-time stage takes the Move
    // branch.
    if(File.Exists(target)) File.Replace(target+".part",target,null); else File.Move(target+".part",target);
    // The signed manifest and signature are kept beside the executable because Run re-verifies
    // them rather than relying on its arguments alone.
    File.WriteAllBytes(Path.Combine(dir,"release.json"),raw); File.WriteAllBytes(Path.Combine(dir,"release.sig"),sig);
    return d.version;
  }
  public static void Apply(string version,bool test) {
    // The directory is keyed by the expected hash, and an existing helper is reused only while its
    // hash still matches; otherwise it is rewritten through a .part file from the embedded
    // resource.
    string hash=Engine.Resource("updater.sha256").Trim(); string helperDir=Engine.SafePath(Engine.UserDir,"updates/helper-"+hash); Directory.CreateDirectory(helperDir); string helper=Path.Combine(helperDir,"Updater.exe");
    if(!File.Exists(helper) || Engine.Hash(helper)!=hash){ using(Stream s=typeof(LauncherUpdate).Assembly.GetManifestResourceStream("UpdaterPayload")) using(FileStream f=File.Create(helper+".part")){ if(s==null) throw new InvalidDataException("Нет модуля обновления."); s.CopyTo(f);} if(Engine.Hash(helper+".part")!=hash) throw new InvalidDataException("Повреждён модуль обновления."); if(File.Exists(helper)) File.Replace(helper+".part",helper,null); else File.Move(helper+".part",helper); }
    // A fresh 32-hex-digit token names the acknowledgement file, matching the pattern Run checks.
    string nonce=Guid.NewGuid().ToString("N"); string acknowledge=Engine.SafePath(Engine.UserDir,"updates/ready-"+nonce);
    string arg=Engine.Quote(version)+" "+Process.GetCurrentProcess().Id+" --root "+Engine.Quote(Engine.BaseDir)+" --ready "+nonce+(test?" --test":"");
    var p=Process.Start(new ProcessStartInfo(helper,arg){UseShellExecute=false,CreateNoWindow=true});
    try {
      Stopwatch w=Stopwatch.StartNew();
      // Polls every 50 ms until the helper acknowledges, exits, or 45 seconds pass, and only an
      // acknowledgement returns normally; the helper then waits up to 60 seconds for this process
      // to exit.
      while(true) {
        if(File.Exists(acknowledge)) { File.Delete(acknowledge); break; }
        if(p.HasExited) throw new IOException("Модуль обновления не запустился. Лаунчер остаётся открыт.");
        if(w.ElapsedMilliseconds>45000) throw new IOException("Не получено подтверждение обновления. Лаунчер остаётся открыт.");
        Thread.Sleep(50);
      }
    } finally { if(p!=null) p.Dispose(); }
  }
}

public static class UpdaterProgram {
  /// <summary>
  /// SYNCHRONIZE lets WaitForSingleObject wait on the handle, and the limited-query right lets
  /// QueryFullProcessImageName read the image path.
  /// </summary>
  const uint SYNCHRONIZE=0x00100000, QUERY_LIMITED=0x1000;
  [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int id);
  [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder name,ref int length);
  [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Writes the file that Apply polls for; a null token, as when no --ready was given, writes
  /// nothing.
  /// </summary>
  static void Acknowledge(string token){ if(token!=null) File.WriteAllText(Engine.SafePath(Engine.UserDir,"updates/ready-"+token),"ready"); }
  /// <summary>
  /// Confirms the pid belongs to the launcher at target, acknowledges, then waits up to 60 seconds
  /// for it to exit. A pid of zero or less is accepted only in test mode, and error 87 from
  /// OpenProcess is treated as the process already being gone. If the image name can't be read, it
  /// continues only when a zero-timeout wait reports the process as already signaled.
  /// </summary>
  static void WaitForParent(int pid,string target,string token,bool test) {
    if(pid<=0) { if(!test) throw new InvalidDataException("Нет родительского процесса."); Acknowledge(token); return; }
    IntPtr h=OpenProcess(SYNCHRONIZE | QUERY_LIMITED,false,pid);
    if(h==IntPtr.Zero) { if(Marshal.GetLastWin32Error()!=87) throw new Win32Exception(); Acknowledge(token); return; }
    try {
      // length goes in as the buffer size and comes back as the number of characters written.
      StringBuilder name=new StringBuilder(32768); int length=name.Capacity;
      if(!QueryFullProcessImageName(h,0,name,ref length)) { if(WaitForSingleObject(h,0)!=0) throw new Win32Exception(); }
      else if(!string.Equals(Path.GetFullPath(name.ToString()),Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Неверный процесс лаунчера.");
      Acknowledge(token);
      if(WaitForSingleObject(h,60000)!=0) throw new IOException("Лаунчер ещё работает.");
    } finally { CloseHandle(h); }
  }
  /// <summary>
  /// Retries every 150 ms for about 10 seconds on IOException, because the target can stay locked
  /// briefly after its process exits; other exceptions pass straight through.
  /// </summary>
  static void ReplaceWithRetry(string source,string target,string backup){ var sw=Stopwatch.StartNew(); while(true){ try{ File.Replace(source,target,backup); break; }catch(IOException){ if(sw.ElapsedMilliseconds>10000) throw; Thread.Sleep(150); } } }
  /// <summary>
  /// The elevated worker never relaunches, because its non-elevated parent calls Resume after the
  /// worker exits.
  /// </summary>
  static void Resume(string target,bool test,bool worker){ if(!test && !worker) Process.Start(new ProcessStartInfo(target,"--skip-update-once"){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(target)}); }
  /// <summary>
  /// Only exit code 0 within 20 seconds counts as success; a probe that hangs is killed and counts
  /// as a failure.
  /// </summary>
  static bool Probe(string exe) { var p=Process.Start(new ProcessStartInfo(exe,"--update-probe"){UseShellExecute=false,CreateNoWindow=true}); try{ if(!p.WaitForExit(20000)){ p.Kill(); return false;} return p.ExitCode==0; } finally{ if(p!=null) p.Dispose(); } }
  public static int Main(string[] args) {
    try {
      // --root rebases BaseDir, UserDir and DataDir before anything uses them; a trailing --root
      // with no value throws.
      int rootArg=Array.IndexOf(args,"--root"); if(rootArg>=0){ if(rootArg+1>=args.Length) throw new InvalidDataException(); Engine.BaseDir=Path.GetFullPath(args[rootArg+1]); Engine.UserDir=Path.Combine(Engine.BaseDir,"client"); Engine.DataDir=Path.Combine(Engine.UserDir,"data"); }
      Directory.CreateDirectory(Path.Combine(Engine.UserDir,"updates"));
      // Only one interactive apply helper is allowed; its elevated worker is
      // started while that helper still holds the lock file, so it skips it.
      if(Array.IndexOf(args,"--worker")>=0) return Run(args);
      // FileShare.None makes a second interactive helper fail to open the lock, so it ends in the
      // catch with code 1 while the first one runs.
      using(FileStream gate=new FileStream(Path.Combine(Engine.UserDir,"updates","apply.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) return Run(args);
    } catch(Exception ex) { try { File.WriteAllText(Path.Combine(Engine.UserDir,"updater-error.txt"),ex.ToString()); } catch{} return 1; }
  }
  static int Run(string[] args) {
    bool test=Array.IndexOf(args,"--test")>=0, worker=Array.IndexOf(args,"--worker")>=0;
    // replaced tells the catch to restore the backup, and resumeOnFailure is set once the old
    // launcher has gone, so a later failure still relaunches it.
    string root=Engine.BaseDir, exe=Path.Combine(root,"Launcher.exe"), previous=Path.Combine(root,"Launcher.previous.exe"); bool replaced=false, resumeOnFailure=false;
    int readyArg=Array.IndexOf(args,"--ready"); string token=readyArg<0 ? null : args[readyArg+1];
    try {
      if(token!=null && !Regex.IsMatch(token,"^[a-f0-9]{32}$")) throw new InvalidDataException("Неверное подтверждение.");
      // The version argument must match Validate's pattern, and the root must contain the exact
      // marker text.
      if(args.Length<2 || !Regex.IsMatch(args[0],"^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$") || File.ReadAllText(Path.Combine(root,"installation.marker"))!="local-minecraft-project-v1") throw new InvalidDataException("Неверная установка.");
      string candidate=Engine.SafePath(root,"client/updates/"+args[0]); var desc=LauncherUpdate.Validate(File.ReadAllBytes(Path.Combine(candidate,"release.json")),File.ReadAllBytes(Path.Combine(candidate,"release.sig")));
      if(desc.version!=args[0]) throw new InvalidDataException("Неверная версия.");
      // Compares against the current Launcher.exe file version, which counts as 0.0.0 when it has
      // none, so reinstalling the same version is refused as well.
      if(new Version(desc.version)<=new Version(FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "0.0.0")) throw new InvalidDataException("Обновление на старую версию запрещено.");
      string source=Engine.SafePath(candidate,"Launcher.exe"); if(new FileInfo(source).Length!=desc.size || Engine.Hash(source)!=desc.sha256) throw new InvalidDataException("Неверная контрольная сумма.");
      if(!worker) {
        // Creating a delete-on-close file tests write access to the root; only
        // UnauthorizedAccessException marks the root as not writable.
        bool writable=false; try { using(FileStream probe=new FileStream(Path.Combine(root,".update-permission"),FileMode.Create,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){} writable=true; } catch(UnauthorizedAccessException){}
        // Relaunches itself elevated with the same quoted arguments plus --worker, acknowledges so
        // Apply can return, waits for the worker, relaunches the launcher, and returns the
        // worker's exit code.
        if(!writable) { string self=Assembly.GetExecutingAssembly().Location; var p=Process.Start(new ProcessStartInfo(self,string.Join(" ",Array.ConvertAll(args,Engine.Quote))+" --worker"){UseShellExecute=true,Verb="runas"}); try{ Acknowledge(token); p.WaitForExit(); Resume(exe,test,false); return p.ExitCode; }finally{ if(p!=null)p.Dispose(); } }
      }
      WaitForParent(int.Parse(args[1]),exe,token,test); resumeOnFailure=true;
      // The copy sits in the root and is re-hashed, so File.Replace swaps within one directory and
      // keeps the old file as Launcher.previous.exe.
      string next=Engine.SafePath(root,"Launcher.next.exe"); File.Copy(source,next,true); if(Engine.Hash(next)!=desc.sha256) throw new InvalidDataException("Повреждение при копировании.");
      ReplaceWithRetry(next,exe,previous); replaced=true;
      if(!Probe(exe)) throw new IOException("Новая версия не прошла проверку запуска.");
      File.WriteAllText(Path.Combine(Engine.UserDir,"updates","result.txt"),"PASS: signed update applied; startup probe passed; previous executable retained.");
      Resume(exe,test,worker);
      return 0;
    } catch(Exception ex) {
      // After a swap, the backup is restored and the version is recorded so that Stage refuses it
      // next time.
      if(replaced) { ReplaceWithRetry(previous,exe,null); File.WriteAllText(Path.Combine(Engine.UserDir,"updates","failed-version.txt"),args[0]); }
      Directory.CreateDirectory(Engine.UserDir); File.WriteAllText(Path.Combine(Engine.UserDir,"updater-error.txt"),ex.ToString());
      if(resumeOnFailure || replaced) Resume(exe,test,worker);
      return 1;
    }
  }
}
