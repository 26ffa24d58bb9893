/*
 * Routes startup by its arguments. Render options draw one screen to an image file and exit, and
 * the update probe builds the login window without running it. Other double-dash options go to
 * Program.Main, and otherwise a per-install mutex lets only one main window run. Any exception is
 * written to an error file in the user folder, and the exit code is then 1. RealmTypography copies
 * the embedded font files to disk on first use and builds its font families from that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;

public static class WpfProgram {
  [STAThread]
  public static int Main(string[] args) {
    // These settings are process-wide and are set before any window or Program.Main runs, so every
    // later web request uses them.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    ServicePointManager.DefaultConnectionLimit = 8;
    try {
      // Created first so that later writes, including the error log in the catch, have a folder.
      Directory.CreateDirectory(Engine.UserDir);
      if (args.Length > 1 && args[0].StartsWith("--render-")) {
        // "settings" is checked before "auth", and any other suffix falls back to "packs"; for
        // example, "--render-auth" gives "login".
        string screen = args[0].Contains("settings") ? "settings" : args[0].Contains("auth") ? "login" : "packs";
        // WPF windows need an Application object to exist first, even though it is never run here.
        new Application();
        new RealmShell(true, screen, false).Render(args[1], 1.0);
        return 0;
      }
      if (args.Length == 1 && args[0]=="--update-probe") {
        new Application();
        new RealmShell(true, "login", false);
        return 0;
      }
      // "--skip-update-once" is the only double-dash option that stays on the window path.
      if (args.Length>0 && args[0].StartsWith("--") && args[0]!="--skip-update-once") return Program.Main(args);
      // The mutex name comes from a hash of the lower-cased install folder, so copies from the
      // same folder share one name while separate installs can run side by side.
      string id; using(SHA256 c=SHA256.Create()) id=BitConverter.ToString(c.ComputeHash(Encoding.UTF8.GetBytes(Engine.BaseDir.ToLowerInvariant()))).Replace("-","");
      bool owned; using(Mutex instance=new Mutex(true,"Local\\MinecraftLauncher-"+id,out owned)){
        // A second copy from the same folder exits quietly with code 0.
        if(!owned)return 0;
        try {
          var app=new Application();
          app.Run(new RealmShell(false,"packs",args.Contains("--skip-update-once")));
          return 0;
        }
        finally { instance.ReleaseMutex(); }
      }
    }
    catch(Exception exception){File.WriteAllText(Path.Combine(Engine.UserDir,"launcher-error.txt"),exception.ToString());return 1;}
  }
}

public static class RealmTypography {
  static FontFamily family, semibold, bold;
  /// <summary>
  /// Reading Family forces the one-time setup that also fills semibold and bold.
  /// </summary>
  public static FontFamily SemiBold { get { var ignored=Family; return semibold; } }
  public static FontFamily Bold { get { var ignored=Family; return bold; } }
  public static FontFamily Family {
    get {
      if(family!=null)return family;
      string root=Engine.SafePath(Engine.UserDir,"ui/fonts/pixel-v1");Directory.CreateDirectory(root);
      foreach(string name in new[] {"PressStart2P-Regular.ttf","Pixel-OFL.txt"}) {
        byte[] bytes; using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using(var copy=new MemoryStream()){source.CopyTo(copy);bytes=copy.ToArray();}
        string path=Engine.SafePath(root,name); string digest;using(SHA256 hash=SHA256.Create())digest=BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
        // A file is rewritten only when it is missing or when its hash differs from the embedded
        // bytes' lower-case hex SHA-256. It is written to ".new" first and then swapped in, so the
        // final path is never half-written.
        if(!File.Exists(path)||Engine.Hash(path)!=digest){File.WriteAllBytes(path+".new",bytes);if(File.Exists(path))File.Replace(path+".new",path,null);else File.Move(path+".new",path);}
      }
      // The trailing separator makes the folder a base URI, so the "./" font reference resolves
      // inside it.
      var uri=new Uri(root+Path.DirectorySeparatorChar,UriKind.Absolute);family=new FontFamily(uri,"./PressStart2P-Regular.ttf#Press Start 2P");semibold=new FontFamily(uri,"./PressStart2P-Regular.ttf#Press Start 2P");bold=new FontFamily(uri,"./PressStart2P-Regular.ttf#Press Start 2P");
      return family;
    }
  }
}
