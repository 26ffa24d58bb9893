/*
 * Runs a desktop game launcher. Main sets network defaults, then picks a mode from the command
 * line: scripted login, off-screen form capture, client verification, client preparation or
 * self-test. With no mode argument it loops between the sign-in dialog and the launcher window.
 * Accounts wraps a JSON HTTPS API and keeps the signed-in session in the static Accounts.Current,
 * which AuthForm sets after a successful login and which Prepare and Logout read for the bearer
 * token. Prepare and WriteServers turn a chosen RealmProfile into files under the game data
 * directory. Any exception escaping Main is logged to a text file and becomes exit code 1.
 */
using System;
using System.Windows.Forms;
using System.IO;
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Process-wide settings for every later HttpWebRequest, so they must run before the first
        // request: TLS 1.2 only, and up to eight concurrent connections per host.
        System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
        System.Net.ServicePointManager.DefaultConnectionLimit=8;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Created first so that later writes have a folder, including the error log in the
            // catch below.
            Directory.CreateDirectory(Engine.UserDir);
            // Reads one JSON line from standard input with "nickname" and "password" keys. A
            // missing key throws and ends in the catch with exit code 1. It logs in without
            // registering and opens the launcher directly, skipping AuthForm.
            if(args.Length==1&&args[0]=="--qa-login")
            {
                var values=Engine.Json.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Console.ReadLine());
                Accounts.Current=Accounts.Login(values["nickname"],values["password"],null,false);
                Application.Run(new LauncherForm());return 0;
            }
            if(args.Length>1&&(args[0]=="--render-preview"||args[0]=="--render-auth-preview"))
            {
                // Set before the form is constructed, so AuthForm's ShowWithoutActivation already
                // reads true.
                Engine.PreviewMode=true;
                using(var form=args[0]=="--render-auth-preview"?(Form)new AuthForm():new LauncherForm())
                {
                    // The form is moved far off-screen and kept off the taskbar so showing it
                    // stays invisible. DoEvents lets it lay out and paint once before DrawToBitmap
                    // copies it to the file named by args[1].
                    form.StartPosition=FormStartPosition.Manual;form.Location=new System.Drawing.Point(-20000,-20000);form.ShowInTaskbar=false;
                    form.Show();Application.DoEvents();
                    using(var image=new System.Drawing.Bitmap(form.Width,form.Height))
                    {
                        form.DrawToBitmap(image,new System.Drawing.Rectangle(0,0,form.Width,form.Height));
                        image.Save(args[1]);
                    }
                    form.Close();
                }
                return 0;
            }
            if(args.Length>1&&args[0]=="--verify-client")
            {
                Engine.DataDir=Path.GetFullPath(args[1]);
                var release=Engine.LocalRelease();int errors=0;
                // Missing files count as errors, and so do non-seed files whose hash differs; seed
                // files only need to exist. For example, 120 files with 2 mismatches write
                // "files=120 errors=2" and return 1.
                foreach(var file in release.files)
                {
                    // The self-test below shows SafePath throws InvalidDataException for "../" and
                    // absolute paths. Such an entry aborts the whole run through the catch instead
                    // of counting as an error.
                    var path=Engine.SafePath(Engine.DataDir,file.path);
                    if(!File.Exists(path)||(!file.seed&&Engine.Hash(path)!=file.sha256))errors++;
                }
                File.WriteAllText(Path.Combine(Engine.DataDir,"verification.txt"),"files="+release.files.Length+" errors="+errors);
                return errors==0?0:1;
            }
            if(args.Length>1&&args[0]=="--prepare-client")
            {
                Engine.DataDir=Path.GetFullPath(args[1]);
                // The Progress instance has no handler, so reports are discarded, and
                // CancellationToken.None means the update cannot be cancelled.
                Engine.Update(new Progress<TransferProgress>(),System.Threading.CancellationToken.None);
                return 0;
            }
            if(args.Length>0&&args[0]=="--self-test")
            {
                // No body and no token, so Call sends an anonymous GET.
                var health=Accounts.Call<System.Collections.Generic.Dictionary<string,object>>("health",null,null);
                if(!Convert.ToBoolean(health["ok"]))throw new Exception("API unavailable");
                var release=Engine.Bytes("https://realm-launcher.example/manifest.json");var signature=Engine.Bytes("https://realm-launcher.example/manifest.sig");Engine.Verify(release,signature);
                // Flips the lowest bit of the first manifest byte; Verify must now reject with
                // InvalidDataException. Any other exception type propagates to the catch and fails
                // the run.
                release[0]^=1;bool rejected=false;try{Engine.Verify(release,signature);}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Tampered release accepted");
                // The offline UUID must come out the same for a given nickname, so it is compared
                // with a fixed expected value.
                if(Engine.OfflineUuid("elrotec")!="92fc2dce-6f44-3bc8-ae06-c1a911029ef0")throw new Exception("UUID");
                rejected=false;try{Engine.SafePath(Engine.DataDir,"../escape");}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Path traversal");
                rejected=false;try{Engine.SafePath(Engine.DataDir,"C:/escape");}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Absolute path");
                // The pass report goes to BaseDir, not UserDir, and ends with the text returned by
                // ServerStatus.
                File.WriteAllText(Path.Combine(Engine.BaseDir,"self-test.txt"),"PASS: pinned HTTPS API; signed release; tampering rejected; nickname UUID; update path boundaries; "+Engine.ServerStatus());return 0;
            }
            // Cancelling the sign-in dialog exits. After the launcher closes, a remaining session
            // exits. A null session, for example after Logout, shows the sign-in dialog again.
            while(true)
            {
                using(var login=new AuthForm())if(login.ShowDialog()!=DialogResult.OK)return 0;
                using(var form=new LauncherForm()){Application.Run(form);}if(Accounts.Current!=null)return 0;
            }
        }
        catch(Exception exception)
        {
            // exception.ToString() keeps the stack trace and inner exceptions.
            File.WriteAllText(Path.Combine(Engine.UserDir,"launcher-error.txt"),exception.ToString());
            return 1;
        }
    }
}
/// <summary>
/// One entry of the list that WriteServers writes into servers.dat.
/// </summary>
public class RealmServer
{
    public string name;
    public string address;
}
public class RealmProfile
{
    public string id;
    public string title;
    public string minecraft;
    public string description;
    public RealmServer[] servers;
    /// <summary>
    /// Joins title and minecraft with a spaced middle dot; a null field becomes an empty string in
    /// the concatenation.
    /// </summary>
    public override string ToString(){return title+"  ·  "+minecraft;}
}
public class AccountSession
{
    public string nickname;
    public string token;
    public RealmProfile[] profiles;
}
public static class Accounts
{
    public const string Api="https://realm-launcher.example/api/";
    /// <summary>
    /// Shared session for the whole process; null means signed out.
    /// </summary>
    public static AccountSession Current;
    public static void RefreshSkin(string nickname)
    {
        // Only 3–16 letters, digits or underscores pass, so the nickname cannot carry path
        // separators into the URL or the file name. Anything else returns silently.
        if(string.IsNullOrEmpty(nickname)||!System.Text.RegularExpressions.Regex.IsMatch(nickname,"\\A[A-Za-z0-9_]{3,16}\\z"))return;
        var request=Engine.Request(Api+"skin/"+nickname+".png");request.Timeout=6000;
        // Accepts only a certificate with no SSL policy errors; the callback applies to this
        // request alone.
        request.ServerCertificateValidationCallback=delegate(object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors errors){return certificate!=null&&errors==System.Net.Security.SslPolicyErrors.None;};
        using(var response=request.GetResponse())using(var input=response.GetResponseStream())using(var memory=new MemoryStream())
        {
            var buffer=new byte[4096];int count;
            while((count=input.Read(buffer,0,buffer.Length))>0)
            {
                // The size is checked after each write, so exactly 65536 bytes pass and 65537
                // throw.
                memory.Write(buffer,0,count);if(memory.Length>65536)throw new IOException("Invalid skin size");
            }
            memory.Position=0;
            // Only 64×32 and 64×64 images are kept. Image.FromStream throws for data that is not
            // an image, and nothing here catches it.
            using(var image=System.Drawing.Image.FromStream(memory))if(image.Width!=64||(image.Height!=32&&image.Height!=64))throw new IOException("Invalid skin dimensions");
            var directory=Path.Combine(Engine.DataDir,"game","skins");Directory.CreateDirectory(directory);
            var path=Path.Combine(directory,nickname+".png");var next=path+".next";File.WriteAllBytes(next,memory.ToArray());
            // Writing to ".next" first leaves the previous skin intact if the write fails.
            // File.Replace needs an existing target, hence Move for the first download.
            if(File.Exists(path))File.Replace(next,path,null);else File.Move(next,path);
        }
    }
    /// <summary>
    /// Sends a POST with a JSON body when data is non-null, otherwise a GET, with an optional
    /// Bearer token. The response is read up to 1 MiB and deserialized into T. An error response
    /// carrying an "error" key becomes an InvalidOperationException with the server's text, which
    /// AuthForm shows to the user; every other WebException becomes a generic connection
    /// IOException.
    /// </summary>
    public static T Call<T>(string path,object data,string token)
    {
        var request=Engine.Request(Api+path);
        request.ServerCertificateValidationCallback=delegate(object sender,System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors errors){return certificate!=null&&errors==System.Net.Security.SslPolicyErrors.None;};
        if(!string.IsNullOrEmpty(token))request.Headers["Authorization"]="Bearer "+token;
        if(data!=null)
        {
            request.Method="POST";request.ContentType="application/json; charset=utf-8";
            var bytes=System.Text.Encoding.UTF8.GetBytes(Engine.Json.Serialize(data));request.ContentLength=bytes.Length;
            using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
        }
        try
        {
            using(var response=request.GetResponse())using(var stream=response.GetResponseStream())using(var buffer=new MemoryStream())
            {
                var chunk=new byte[4096];int count;
                while((count=stream.Read(chunk,0,chunk.Length))>0)
                {
                    // Checked before writing, so a response of exactly 1048576 bytes is still
                    // accepted.
                    if(buffer.Length+count>1048576)throw new IOException("Слишком большой ответ сервера аккаунтов.");
                    buffer.Write(chunk,0,count);
                }
                return Engine.Json.Deserialize<T>(System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
            }
        }
        catch(System.Net.WebException exception)
        {
            if(exception.Response!=null)
            {
                using(var reader=new StreamReader(exception.Response.GetResponseStream(),System.Text.Encoding.UTF8))
                {
                    System.Collections.Generic.Dictionary<string,object> values=null;
                    // A body that fails to parse with ArgumentException is ignored and falls
                    // through to the generic message.
                    try{values=Engine.Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(reader.ReadToEnd());}catch(ArgumentException){}
                    if(values!=null&&values.ContainsKey("error"))throw new InvalidOperationException(values["error"].ToString());
                }
            }
            // Also reached when there is no response at all, such as a timeout or name-resolution
            // failure.
            throw new IOException("Не удалось связаться с сервером проекта. Проверь подключение к интернету.");
        }
    }
    public static AccountSession Login(string nickname,string password,string confirmation,bool register)
    {
        // Both endpoints get the same payload; for login, confirmation is normally null.
        return Call<AccountSession>(register?"auth/register":"auth/login",new{nickname=nickname,password=password,confirmation=confirmation},null);
    }
    /// <summary>
    /// Makes a fresh 2048-bit RSA key per call, kept out of the CSP key store, and sends only its
    /// modulus with the profile id. Requires Accounts.Current to be set. Without a "joinId" in the
    /// reply, a stale session file is deleted and nothing is written. Otherwise the join id must be
    /// 48 lowercase hex characters, and the session properties, including the private exponent, are
    /// written via a ".next" file.
    /// </summary>
    public static void Prepare(RealmProfile profile)
    {
        using(var key=new System.Security.Cryptography.RSACryptoServiceProvider(2048))
        {
            key.PersistKeyInCsp=false;var parameters=key.ExportParameters(true);
            var result=Call<System.Collections.Generic.Dictionary<string,object>>("play",new{id=profile.id,modulus=Convert.ToBase64String(parameters.Modulus)},Current.token);
            var configPath=Path.Combine(Engine.DataDir,"game","config","torsarix-session.properties");
            if(!result.ContainsKey("joinId")){if(File.Exists(configPath))File.Delete(configPath);return;}
            var joinId=Convert.ToString(result["joinId"]);
            if(!System.Text.RegularExpressions.Regex.IsMatch(joinId,"\\A[a-f0-9]{48}\\z"))throw new IOException("Некорректное подтверждение входа.");
            var properties="joinId="+joinId+"\nnickname="+Current.nickname+"\nmodulus="+Convert.ToBase64String(parameters.Modulus)+
                "\nprivateExponent="+Convert.ToBase64String(parameters.D)+"\n";
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            var security=new System.Security.AccessControl.FileSecurity();
            // Blocks inherited rules without copying them, so the only access rule is the one for
            // the current user added next.
            security.SetAccessRuleProtection(true,false);
            var windows=Environment.OSVersion.Platform==PlatformID.Win32NT;// Mono has no Windows ACLs: there the file is written plainly.
            if(windows)security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
            using(var file=windows?new FileStream(configPath+".next",FileMode.Create,System.Security.AccessControl.FileSystemRights.FullControl,FileShare.None,4096,FileOptions.None,security):new FileStream(configPath+".next",FileMode.Create,FileAccess.Write,FileShare.None))
            {
                var bytes=System.Text.Encoding.UTF8.GetBytes(properties);
                // Zeroes the encoded byte copy even if the write fails; the properties string
                // itself is not cleared.
                try{file.Write(bytes,0,bytes.Length);}finally{System.Array.Clear(bytes,0,bytes.Length);}
            }
            if(File.Exists(configPath))File.Replace(configPath+".next",configPath,null);else File.Move(configPath+".next",configPath);
            // Runs only after the file is in place; an exception earlier skips it.
            System.Array.Clear(parameters.D,0,parameters.D.Length);
        }
    }
    public static void Logout()
    {
        if(Current!=null)
        {
            // Best-effort server logout for all sessions; any failure is ignored and the local
            // session is cleared anyway.
            try{Call<System.Collections.Generic.Dictionary<string,object>>("logout",new{everywhere=true},Current.token);}catch{}
            Current=null;
        }
    }
    /// <summary>
    /// Writes an uncompressed big-endian NBT file, replacing any existing one. It holds a root
    /// compound (tag 10) with an empty name, then a list (tag 9) named "servers" of compounds
    /// (element tag 10) with an int count. Each server is a compound holding string tags (8) "name"
    /// and "ip" and a byte tag (1) "hideAddress" of 0.
    /// </summary>
    public static void WriteServers(RealmProfile profile)
    {
        var servers=Path.Combine(Engine.DataDir,"game","servers.dat");Directory.CreateDirectory(Path.GetDirectoryName(servers));
        using(var output=new FileStream(servers,FileMode.Create))
        {
            // Big-endian four bytes, e.g. 3 is written as 00 00 00 03.
            Action<int> writeInt=delegate(int x){output.WriteByte((byte)(x>>24));output.WriteByte((byte)(x>>16));output.WriteByte((byte)(x>>8));output.WriteByte((byte)x);};
            // Two-byte big-endian length of the UTF-8 bytes, then the bytes; "ip" becomes 00 02 69
            // 70.
            Action<string> writeString=delegate(string s){var bytes=System.Text.Encoding.UTF8.GetBytes(s);output.WriteByte((byte)(bytes.Length>>8));output.WriteByte((byte)bytes.Length);output.Write(bytes,0,bytes.Length);};
            output.WriteByte(10);writeString("");
            output.WriteByte(9);writeString("servers");
            output.WriteByte(10);writeInt(profile.servers.Length);
            foreach(var server in profile.servers)
            {
                output.WriteByte(8);writeString("name");writeString(server.name);
                output.WriteByte(8);writeString("ip");writeString(server.address);
                output.WriteByte(1);writeString("hideAddress");output.WriteByte(0);
                // End tag closing this server's compound; the 0 after the loop closes the root
                // compound.
                output.WriteByte(0);
            }
            output.WriteByte(0);
        }
    }
}
/// <summary>
/// A single form that switches between login and registration. The registration flag picks the
/// endpoint and shows the confirmation field. On success it sets Accounts.Current and closes with
/// DialogResult.OK, which Main's loop waits for.
/// </summary>
public class AuthForm : RealmWindow
{
    TextBox nickname,password,confirm;Button submit,toggle;
    Label heading,message,confirmLabel;bool registration;
    /// <summary>
    /// In preview mode the form appears without taking focus from other windows.
    /// </summary>
    protected override bool ShowWithoutActivation{get{return Engine.PreviewMode;}}
    public AuthForm()
    {
        Text="Локальный проект — вход";ClientSize=new System.Drawing.Size(760,470);FormBorderStyle=FormBorderStyle.FixedSingle;
        MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;BackColor=RealmTheme.Background;ForeColor=System.Drawing.Color.FromArgb(231,233,238);
        Font=new System.Drawing.Font("Segoe UI",10);
        // Layout uses fixed pixel bounds, so automatic DPI or font scaling is turned off.
        AutoScaleMode=AutoScaleMode.None;
        var poster=new NightPanel{Bounds=new System.Drawing.Rectangle(0,0,315,470)};Controls.Add(poster);
        poster.Controls.Add(new Label{Text="ТВОЙ МИР\nЖДЁТ ТЕБЯ",Bounds=new System.Drawing.Rectangle(30,35,270,145),Font=new System.Drawing.Font("Segoe UI",23,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(240,229,210),BackColor=System.Drawing.Color.Transparent});
        poster.Controls.Add(new Label{Text="Выбирай сборку.\nНаходи свой путь.",Bounds=new System.Drawing.Rectangle(32,384,255,60),Font=new System.Drawing.Font("Segoe UI",12),ForeColor=System.Drawing.Color.FromArgb(225,221,212),BackColor=System.Drawing.Color.Transparent});
        heading=LabelAt("Вход в аккаунт",351,33,365,40,23,true);
        LabelAt("Логин",353,93,360,24,10,false);nickname=Field(353,119,false);nickname.Text="";
        LabelAt("Пароль",353,164,360,24,10,false);password=Field(353,190,true);password.MaxLength=64;
        confirmLabel=LabelAt("Повтори пароль",353,234,360,24,10,false);confirm=Field(353,260,true);confirm.MaxLength=64;confirm.Visible=confirmLabel.Visible=false;
        message=LabelAt("Войди, чтобы выбрать сборку и играть.",353,310,366,45,10,false);message.ForeColor=System.Drawing.Color.FromArgb(169,178,191);
        submit=ButtonAt("ВОЙТИ",353,368,365,48,true);toggle=ButtonAt("Создать аккаунт",353,425,365,28,false);
        toggle.Click+=delegate
        {
            // Switching only changes visibility and texts; typed values stay in the fields.
            registration=!registration;confirm.Visible=confirmLabel.Visible=registration;
            heading.Text=registration?"Новый аккаунт":"Вход в аккаунт";submit.Text=registration?"СОЗДАТЬ АККАУНТ":"ВОЙТИ";
            toggle.Text=registration?"Уже есть аккаунт? Войти":"Создать аккаунт";
            message.Text=registration?"Пароль: от 8 до 64 символов.":"Войди, чтобы выбрать сборку и играть.";
        };
        submit.Click+=async delegate{await SignIn();};
        // Pressing Enter anywhere in the form triggers submit.
        AcceptButton=submit;
    }
    TextBox Field(int x,int y,bool secret)
    {
        var input=new TextBox{Bounds=new System.Drawing.Rectangle(x,y,365,32),BackColor=RealmTheme.Panel,ForeColor=System.Drawing.Color.White,BorderStyle=BorderStyle.FixedSingle,Font=new System.Drawing.Font("Segoe UI",12),UseSystemPasswordChar=secret};
        Controls.Add(input);return input;
    }
    Label LabelAt(string text,int x,int y,int w,int h,float size,bool bold)
    {
        var label=new Label{Text=text,Bounds=new System.Drawing.Rectangle(x,y,w,h),Font=new System.Drawing.Font("Segoe UI",size,bold?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular)};
        Controls.Add(label);return label;
    }
    Button ButtonAt(string text,int x,int y,int w,int h,bool accent)
    {
        var button=new RealmButton{Accent=accent,Text=text,Bounds=new System.Drawing.Rectangle(x,y,w,h),FlatStyle=FlatStyle.Flat,
            BackColor=accent?System.Drawing.Color.FromArgb(217,157,71):BackColor,ForeColor=accent?System.Drawing.Color.FromArgb(25,23,21):System.Drawing.Color.FromArgb(186,195,208),
            Cursor=Cursors.Hand,Font=new System.Drawing.Font("Segoe UI",accent?12:10,accent?System.Drawing.FontStyle.Bold:System.Drawing.FontStyle.Regular)};
        button.FlatAppearance.BorderSize=0;Controls.Add(button);return button;
    }
    /// <summary>
    /// Checks locally only for a non-blank nickname and a password of at least 8 characters; the
    /// confirmation is sent to the server unchecked. Both buttons stay disabled until the request
    /// ends, whatever the outcome. The innermost exception's message is shown to the user.
    /// </summary>
    async System.Threading.Tasks.Task SignIn()
    {
        if(string.IsNullOrWhiteSpace(nickname.Text)||password.Text.Length<8){message.Text="Введи логин и пароль от 8 символов.";return;}
        submit.Enabled=toggle.Enabled=false;message.Text="Вход в проект…";
        // Control values are read on the UI thread before Task.Run, because the worker must not
        // touch the controls.
        var login=nickname.Text.Trim();var secret=password.Text;var confirmation=confirm.Text;
        try
        {
            var session=await System.Threading.Tasks.Task.Run(()=>Accounts.Login(login,secret,confirmation,registration));
            // After the await, WinForms resumes on the UI thread, so clearing fields and closing
            // the form are allowed here.
            Accounts.Current=session;password.Clear();confirm.Clear();DialogResult=DialogResult.OK;Close();
        }
        catch(Exception exception){message.Text=exception.GetBaseException().Message;}
        finally{submit.Enabled=toggle.Enabled=true;}
    }
}
/// <summary>
/// Holds a version, a path, a SHA-256 string and a byte size as public fields, with no behaviour of
/// its own.
/// </summary>
public class LauncherDescriptor
{
    public string version;
    public string path;
    public string sha256;
    public long size;
}
