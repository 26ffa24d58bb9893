using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public class Preferences {
    public string nickname = "";
    public int memoryMb = 4096;
    public string graphicsProfile = "balanced";
    public int width = 1280, height = 720, downloadThreads = 4;
    public bool fullscreen, animations = true, autoUpdates = true, menuMusic;
}
public class TransferProgress {
    public int percent;
    public string text;
}
public class ReleaseFile {
    public string path, sha256;
    public long size;
    public bool seed;
}
public class Release {
    public string release, displayName, mainClass;
    public string[] classpath, arguments;
    public ReleaseFile[] files;
}

public static class Engine {
    const string Origin = "https://realm-launcher.example/";
    public static string BaseDir = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
    public static string UserDir = Path.Combine(BaseDir, "client");
    public static string DataDir = Path.Combine(UserDir, "data");
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static bool PreviewMode;
    public static int DownloadThreads = 4;
    public static string ActiveLaunchSignal { get { return Path.Combine(DataDir, "game", "loading-screen.signal"); } }

    public static HttpWebRequest Request(string url) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "RealmLauncher/" + LauncherUpdate.Version;
        request.Timeout = 15000;
        request.ReadWriteTimeout = 30000;
        return request;
    }
    public static byte[] Bytes(string url) {
        using (WebResponse response = Request(url).GetResponse()) using (Stream input = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream()) {
            input.CopyTo(memory);
            return memory.ToArray();
        }
    }
    public static string Resource(string name) {
        using (Stream stream = typeof(Engine).Assembly.GetManifestResourceStream(name)) {
            if (stream == null) { throw new FileNotFoundException("Нет ресурса " + name); }
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) { return reader.ReadToEnd(); }
        }
    }
    public static void Verify(byte[] raw, byte[] signature) {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(Resource("release-public.xml"));
            if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) { throw new InvalidDataException("Подпись сборки не совпадает."); }
        }
    }
    public static string Hash(string path) {
        using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) {
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }
    public static string Quote(string value) {
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { return value; }
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') { slashes++; continue; }
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }
    public static string SafePath(string root, string relative) {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || Regex.IsMatch(relative, "^([A-Za-z]:|[\\\\/])")) {
            throw new InvalidDataException("Недопустимый путь: " + relative);
        }
        string inside = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(inside, relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Недопустимый путь: " + relative); }
        return full;
    }
    public static string OfflineUuid(string nickname) {
        byte[] b;
        using (MD5 md5 = MD5.Create()) { b = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nickname)); }
        b[6] = (byte)((b[6] & 0x0f) | 0x30);
        b[8] = (byte)((b[8] & 0x3f) | 0x80);
        string hex = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
    }
    public static Release LocalRelease() {
        byte[] raw = File.ReadAllBytes(Path.Combine(DataDir, "release.json"));
        Verify(raw, File.ReadAllBytes(Path.Combine(DataDir, "release.sig")));
        return Json.Deserialize<Release>(Encoding.UTF8.GetString(raw));
    }
    static void Report(IProgress<TransferProgress> progress, int percent, string text) {
        if (progress != null) { progress.Report(new TransferProgress { percent = percent, text = text }); }
    }
    public static Release Update(IProgress<TransferProgress> progress, CancellationToken token) {
        Report(progress, 0, "Проверяем сборку…");
        byte[] raw = Bytes(Origin + "manifest.json"), signature = Bytes(Origin + "manifest.sig");
        Verify(raw, signature);
        Release release = Json.Deserialize<Release>(Encoding.UTF8.GetString(raw));
        Directory.CreateDirectory(DataDir);
        List<ReleaseFile> pending = new List<ReleaseFile>();
        foreach (ReleaseFile file in release.files) {
            string path = SafePath(DataDir, file.path);
            if (!File.Exists(path) || (!file.seed && Hash(path) != file.sha256)) { pending.Add(file); }
        }
        long total = Math.Max(1, pending.Sum(f => f.size)), done = 0;
        int next = -1;
        Task[] workers = Enumerable.Range(0, Math.Max(1, DownloadThreads)).Select(n => Task.Run(delegate {
            int i;
            while ((i = Interlocked.Increment(ref next)) < pending.Count) {
                token.ThrowIfCancellationRequested();
                Fetch(pending[i], token, delegate(int count) {
                    long sum = Interlocked.Add(ref done, count);
                    Report(progress, (int)(sum * 100 / total), "Загрузка " + pending[i].path + " · " + sum / 1024 + " / " + total / 1024 + " КБ");
                });
            }
        })).ToArray();
        try { Task.WaitAll(workers); }
        catch (AggregateException e) { ExceptionDispatchInfo.Capture(e.InnerExceptions.FirstOrDefault(x => x is OperationCanceledException) ?? e.InnerException).Throw(); }
        File.WriteAllBytes(Path.Combine(DataDir, "release.json"), raw);
        File.WriteAllBytes(Path.Combine(DataDir, "release.sig"), signature);
        Report(progress, 100, "Готов к игре · версия сборки " + release.release);
        return release;
    }
    static void Fetch(ReleaseFile file, CancellationToken token, Action<int> received) {
        string path = SafePath(DataDir, file.path), part = path + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (WebResponse response = Request(Origin + "files/" + file.path).GetResponse()) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(part)) {
            byte[] buffer = new byte[65536];
            int count;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, count);
                received(count);
            }
        }
        if (Hash(part) != file.sha256) { File.Delete(part); throw new InvalidDataException("Файл сборки повреждён: " + file.path); }
        if (File.Exists(path)) { File.Delete(path); }
        File.Move(part, path);
    }
    public static string ServerStatus(DateTime? utcNow = null) {
        string address = Environment.GetEnvironmentVariable("REALM_GAME_SERVER") ?? "192.168.50.40:25565";
        string host = address.Split(':')[0];
        int port = address.Contains(":") ? int.Parse(address.Split(':')[1]) : 25565;
        string reply;
        using (TcpClient client = new TcpClient()) {
            if (!client.ConnectAsync(host, port).Wait(5000)) { throw new IOException("Сервер не отвечает."); }
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 5000;
            MemoryStream handshake = new MemoryStream();
            WriteVarInt(handshake, 0); WriteVarInt(handshake, 5);
            byte[] name = Encoding.UTF8.GetBytes(host);
            WriteVarInt(handshake, name.Length); handshake.Write(name, 0, name.Length);
            handshake.WriteByte((byte)(port >> 8)); handshake.WriteByte((byte)port); WriteVarInt(handshake, 1);
            MemoryStream packet = new MemoryStream();
            WriteVarInt(packet, (int)handshake.Length); handshake.WriteTo(packet);
            packet.WriteByte(1); packet.WriteByte(0);
            packet.WriteTo(stream);
            ReadVarInt(stream);
            if (ReadVarInt(stream) != 0) { throw new IOException("Неверный ответ сервера."); }
            byte[] json = new byte[ReadVarInt(stream)];
            for (int read = 0, n; read < json.Length; read += n) {
                if ((n = stream.Read(json, read, json.Length - read)) <= 0) { throw new IOException("Сервер оборвал ответ."); }
            }
            reply = Encoding.UTF8.GetString(json);
        }
        var players = (Dictionary<string, object>)Json.Deserialize<Dictionary<string, object>>(reply)["players"];
        DateTime moscow = (utcNow ?? DateTime.UtcNow).AddHours(3);
        TimeSpan left = moscow.Date.AddHours((moscow.Hour / 6 + 1) * 6) - moscow;
        return "Работает · " + players["online"] + " / " + players["max"] + " игроков\nПерезапуск через " + (int)left.TotalHours + " ч " + left.Minutes + " мин";
    }
    static void WriteVarInt(Stream output, int value) {
        do {
            byte b = (byte)(value & 0x7f);
            value = (int)((uint)value >> 7);
            output.WriteByte(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
    }
    static int ReadVarInt(Stream input) {
        int value = 0;
        for (int shift = 0; shift < 35; shift += 7) {
            int b = input.ReadByte();
            if (b < 0) { throw new IOException("Сервер оборвал ответ."); }
            value |= (b & 0x7f) << shift;
            if ((b & 0x80) == 0) { return value; }
        }
        throw new IOException("Неверный ответ сервера.");
    }
    public static Process StartGame(Release release, Preferences prefs, Action<string> message, bool signal) {
        string game = Path.Combine(DataDir, "game"), logs = Path.Combine(DataDir, "launcher-logs");
        Directory.CreateDirectory(game); Directory.CreateDirectory(logs);
        if (signal && File.Exists(ActiveLaunchSignal)) { File.Delete(ActiveLaunchSignal); }
        List<string> args = new List<string> { "-Xmx" + prefs.memoryMb + "M" };
        if (signal) { args.Add("-Dlauncher.signal=" + ActiveLaunchSignal); }
        args.Add("-cp"); args.Add(string.Join(Path.PathSeparator.ToString(), release.classpath.Select(c => SafePath(DataDir, c))));
        args.Add(release.mainClass);
        args.AddRange(new[] { "--username", prefs.nickname, "--uuid", OfflineUuid(prefs.nickname), "--gameDir", game, "--width", prefs.width.ToString(), "--height", prefs.height.ToString() });
        if (prefs.fullscreen) { args.Add("--fullscreen"); }
        if (release.arguments != null) { args.AddRange(release.arguments); }
        string log = Path.Combine(logs, "launch-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        StreamWriter writer = new StreamWriter(log, false, Encoding.UTF8) { AutoFlush = true };
        writer.WriteLine("java " + string.Join(" ", args.Select(Quote)));
        Process process = new Process { StartInfo = new ProcessStartInfo("java", string.Join(" ", args.Select(Quote))) {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = game, RedirectStandardOutput = true, RedirectStandardError = true }, EnableRaisingEvents = true };
        DataReceivedEventHandler write = delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) { lock (writer) { writer.WriteLine(e.Data); } } };
        process.OutputDataReceived += write;
        process.ErrorDataReceived += write;
        process.Exited += delegate {
            process.WaitForExit();
            lock (writer) { writer.WriteLine("exit " + process.ExitCode); writer.Dispose(); }
            message("Игра завершена (код " + process.ExitCode + "). Журнал: " + log);
        };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}
