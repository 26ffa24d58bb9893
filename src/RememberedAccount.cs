/*
 * Stores a server-issued remember token in a per-user file, encrypted with DPAPI for the current
 * user plus fixed extra entropy. Remember and Resume each call the account service and save the
 * new token it returns, so the stored token is replaced after every resume. Forget notifies the
 * server, then always deletes the local file, even if that call throws.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

public class RememberReply : AccountSession {
  public string rememberToken;
}

public static class RememberedAccount {
  static readonly byte[] Entropy=Encoding.UTF8.GetBytes("MinecraftLocalProject/account/v1");
  static string FileName{ get{return Path.Combine(Engine.UserDir,"account.dat");}}
  public static bool Exists{ get{return File.Exists(FileName);}}
  public static void Save(string token){
    byte[] bytes=Encoding.UTF8.GetBytes(token);
    // The plaintext bytes are cleared in the finally block, even when encryption or the write
    // fails.
    try{
      byte[] protectedBytes=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser);
      Directory.CreateDirectory(Engine.UserDir);
      string path=FileName+".new";
      FileSecurity security=new FileSecurity();
      // Inheritance is turned off and inherited rules are dropped, so the only entry left is full
      // control for the current user.
      security.SetAccessRuleProtection(true,false);
      security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,AccessControlType.Allow));
      using(var stream=new FileStream(path,FileMode.Create,FileSystemRights.FullControl,FileShare.None,4096,FileOptions.None,security))
        stream.Write(protectedBytes,0,protectedBytes.Length);
      // An existing file is replaced in one step, while a first save simply moves the temporary
      // file into place.
      if(File.Exists(FileName))File.Replace(path,FileName,null);else File.Move(path,FileName);
    }finally{Array.Clear(bytes,0,bytes.Length);}
  }
  static string Read(){
    byte[] protectedBytes=File.ReadAllBytes(FileName);
    // Unprotect throws if the file was made by another user or has been altered.
    byte[] bytes=ProtectedData.Unprotect(protectedBytes,Entropy,DataProtectionScope.CurrentUser);
    try{return Encoding.UTF8.GetString(bytes);}finally{Array.Clear(bytes,0,bytes.Length);}
  }
  public static void ForgetLocal(){if(File.Exists(FileName))File.Delete(FileName);}
  public static void Remember(){
    var reply=Accounts.Call<RememberReply>("auth/remember",new {remember=true},Accounts.Current.token);
    Save(reply.rememberToken);
  }
  public static AccountSession Resume(){
    // No session token is sent. Read throws if the file is missing, so callers can check Exists
    // first.
    var reply=Accounts.Call<RememberReply>("auth/resume",new {rememberToken=Read()},null);
    Save(reply.rememberToken);
    return reply;
  }
  public static void Forget(){try{if(Exists)Accounts.Call<object>("auth/forget",new {rememberToken=Read()},null);}finally{ForgetLocal();}}
}
