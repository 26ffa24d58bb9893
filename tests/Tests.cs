using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class Tests {
    static string Out = Path.GetDirectoryName(typeof(Tests).Assembly.Location);
    static string Stubs = Path.GetFullPath(Path.Combine(Out, "..", "stubs"));
    static int passed, failed;

    [STAThread]
    public static int Main(string[] args) {
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        foreach (var test in typeof(Tests).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Job") || m.Name.StartsWith("Rule")).OrderBy(m => m.MetadataToken)) {
            if (args.Length > 0 && !args.Contains(test.Name)) { continue; }
            Fresh();
            try { test.Invoke(null, null); passed++; Console.WriteLine("PASS " + test.Name); }
            catch (Exception e) { failed++; Console.WriteLine("FAIL " + test.Name + ": " + (e.InnerException ?? e)); }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }

    // Each test gets its own user folder, signed out.
    static void Fresh() {
        string root = Path.Combine(Path.GetTempPath(), "realm-tests", Guid.NewGuid().ToString("N"));
        Engine.UserDir = Path.Combine(root, "client"); Engine.DataDir = Path.Combine(Engine.UserDir, "data");
        Directory.CreateDirectory(Engine.UserDir);
        Accounts.Current = null;
    }
    static void Check(bool condition, string what) { if (!condition) { throw new Exception(what); } }
    static T Throws<T>(Action action) where T : Exception {
        try { action(); } catch (T e) { return e; }
        throw new Exception("expected " + typeof(T).Name);
    }
    static void Until(Func<bool> condition, string what, int seconds = 30) {
        var clock = Stopwatch.StartNew();
        while (!condition()) { if (clock.Elapsed.TotalSeconds > seconds) { throw new Exception("timed out: " + what + " | " + string.Join(" | ", Application.OpenForms.Cast<Form>().SelectMany(f => All(f).OfType<Label>()).Select(l => l.Text))); } Application.DoEvents(); Thread.Sleep(20); }
    }
    static string NewNickname() { return "t" + Guid.NewGuid().ToString("N").Substring(0, 12); }
    static AccountSession Registered(string password = "correct-horse") { return Accounts.Current = Accounts.Login(NewNickname(), password, password, true); }
    static IEnumerable<Control> All(Control parent) { foreach (Control c in parent.Controls) { yield return c; foreach (Control d in All(c)) { yield return d; } } }
    static T Find<T>(Control form, Func<T, bool> match) where T : Control { return All(form).OfType<T>().First(match); }
    static Button ButtonText(Control form, string text) { return Find<Button>(form, b => b.Text == text); }
    static Label LabelStarting(Control form, string text) { return Find<Label>(form, l => l.Text.StartsWith(text)); }

    // Runs Launcher.exe as its user does; returns the exit code.
    static int Launcher(string input, int seconds, params string[] args) {
        var info = new ProcessStartInfo("mono", Path.Combine(Out, "Launcher.exe") + " " + string.Join(" ", args.Select(Engine.Quote))) { UseShellExecute = false, RedirectStandardInput = true };
        using (var p = Process.Start(info)) {
            if (input != null) { p.StandardInput.WriteLine(input); }
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(); p.WaitForExit(); return -1; }
            return p.ExitCode;
        }
    }
    static byte[] Sign(byte[] raw) {
        var info = new ProcessStartInfo("openssl", "dgst -sha256 -sign " + Path.Combine(Stubs, "release-private.pem")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var p = Process.Start(info)) using (var memory = new MemoryStream()) {
            p.StandardInput.BaseStream.Write(raw, 0, raw.Length); p.StandardInput.Close();
            p.StandardOutput.BaseStream.CopyTo(memory); p.WaitForExit();
            return memory.ToArray();
        }
    }

    static void Job01SignInAndRegister() {
        string nickname = NewNickname();
        using (var form = new AuthForm()) {
            form.Show();
            var fields = All(form).OfType<TextBox>().ToArray();
            var message = LabelStarting(form, "Войди, чтобы");
            ButtonText(form, "ВОЙТИ").PerformClick();
            Check(message.Text == "Введи логин и пароль от 8 символов.", "empty field: " + message.Text);
            fields[0].Text = nickname; fields[1].Text = "wrong-password";
            ButtonText(form, "ВОЙТИ").PerformClick();
            Until(() => message.Text == "Неверный логин или пароль.", "refused password: " + message.Text);
            ButtonText(form, "Создать аккаунт").PerformClick();
            fields[1].Text = "correct-horse"; fields[2].Text = "correct-horse";
            ButtonText(form, "СОЗДАТЬ АККАУНТ").PerformClick();
            Until(() => form.DialogResult == DialogResult.OK, "registration: " + message.Text);
        }
        Check(Accounts.Current.nickname == nickname && Accounts.Current.profiles.Length > 0, "session");
        using (var form = new AuthForm()) {
            form.Show();
            var fields = All(form).OfType<TextBox>().ToArray();
            fields[0].Text = nickname; fields[1].Text = "correct-horse";
            ButtonText(form, "ВОЙТИ").PerformClick();
            Until(() => form.DialogResult == DialogResult.OK, "sign-in");
        }
    }
    static void Job02QaLogin() {
        var session = Registered();
        string error = Path.Combine(Out, "client", "launcher-error.txt");
        File.Delete(error);
        Check(Launcher("{\"nickname\":\"" + session.nickname + "\",\"password\":\"correct-horse\"}", 6, "--qa-login") == -1 && !File.Exists(error), "the main window stays open");
        Check(Launcher("{\"nickname\":\"" + session.nickname + "\",\"password\":\"wrong-password\"}", 30, "--qa-login") == 1 && File.ReadAllText(error).Contains("Неверный логин или пароль."), "a refused password ends with the error");
    }
    static void Job03MainWindow() {
        Registered();
        Engine.Update(null, CancellationToken.None);
        using (var form = new LauncherForm()) {
            form.Show();
            var profiles = Find<ComboBox>(form, c => c.Items.Count > 0 && c.Items[0] is RealmProfile);
            Check(((RealmProfile)profiles.SelectedItem).id == "technomagicrpg", "profile list");
            Until(() => All(form).OfType<Label>().Any(l => l.Text.StartsWith("Работает · ")), "server status");
            Until(() => All(form).OfType<Label>().Any(l => l.Text == "Готов к игре · версия сборки 2026.12.1"), "local release");
        }
    }
    static void Job04Play() {
        Registered();
        using (var form = new LauncherForm()) {
            form.Show();
            ButtonText(form, "ИГРАТЬ  →").PerformClick();
            Until(() => All(form).OfType<Label>().Any(l => l.Text.StartsWith("Игра завершена (код 0)")), "game exit reported", 60);
        }
        Check(File.ReadAllText(Path.Combine(Engine.DataDir, "game", "config", "torsarix-session.properties")).StartsWith("joinId="), "session properties");
        Check(File.Exists(Path.Combine(Engine.DataDir, "game", "servers.dat")), "servers.dat");
        string log = Directory.GetFiles(Path.Combine(Engine.DataDir, "launcher-logs")).Single();
        Check(File.ReadAllText(log).Contains("Game stand-in started: --username " + Accounts.Current.nickname + " --uuid " + Engine.OfflineUuid(Accounts.Current.nickname)), "game log");
    }
    static void Job05RepairFiles() {
        Registered();
        Engine.Update(null, CancellationToken.None);
        string jar = Path.Combine(Engine.DataDir, "libraries", "game-standin.jar"), hash = Engine.Hash(jar);
        File.WriteAllText(jar, "changed");
        using (var form = new LauncherForm()) {
            form.Show();
            ButtonText(form, "Проверить файлы").PerformClick();
            Until(() => Engine.Hash(jar) == hash && ButtonText(form, "Проверить файлы").Enabled, "file restored");
        }
    }
    static void Job06CancelUpdate() {
        Registered();
        using (var form = new LauncherForm()) {
            form.Show();
            ButtonText(form, "Проверить файлы").PerformClick();
            ButtonText(form, "Отменить").PerformClick();
            Until(() => All(form).OfType<Label>().Any(l => l.Text == "Загрузка отменена. Готовые файлы сохранены."), "cancelled");
        }
        Check(!File.Exists(Path.Combine(Engine.DataDir, "release.json")), "no release saved");
    }
    static void Job07Settings() {
        using (var form = new LauncherForm()) {
            form.Show();
            var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            timer.Tick += delegate {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Настройки лаунчера");
                if (dialog == null) { return; }
                timer.Stop();
                Find<ComboBox>(dialog, c => true).SelectedIndex = 3;
                ButtonText(dialog, "Сохранить").PerformClick();
            };
            ButtonText(form, "Настройки").PerformClick();
        }
        Check(Engine.Json.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Engine.UserDir, "preferences.json"))).memoryMb == 8192, "saved");
        using (var form = new LauncherForm()) {
            var memory = (ComboBox)typeof(LauncherForm).GetField("memory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
            Check(memory.SelectedItem.ToString() == "8 ГБ", "read back");
        }
    }
    static void Job08FoldersAndLogout() {
        string opened = Path.Combine(Engine.UserDir, "opened.log");
        Environment.SetEnvironmentVariable("REALM_OPENED", opened);
        Registered();
        using (var form = new LauncherForm()) {
            form.Show();
            ButtonText(form, "Папка игры").PerformClick();
            ButtonText(form, "Логи").PerformClick();
            Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, "folders opened");
            Check(File.ReadAllLines(opened).OrderBy(l => l).SequenceEqual(new[] { Engine.DataDir, Path.Combine(Engine.DataDir, "launcher-logs") }), File.ReadAllText(opened));
            ButtonText(form, "Выйти").PerformClick();
            Until(() => form.IsDisposed || !form.Visible, "closed on logout");
        }
        Check(Accounts.Current == null, "signed out");
    }
    static void Job09RenderPreviews() {
        foreach (string option in new[] { "--render-preview", "--render-auth-preview" }) {
            string png = Path.Combine(Engine.UserDir, option + ".png");
            Check(Launcher(null, 60, option, png) == 0, option);
            using (var image = System.Drawing.Image.FromFile(png)) { Check(image.Width > 700 && image.Height > 400, option + " size"); }
        }
    }
    static void Job10VerifyClient() {
        Engine.Update(null, CancellationToken.None);
        Check(Launcher(null, 60, "--verify-client", Engine.DataDir) == 0, "clean");
        Check(File.ReadAllText(Path.Combine(Engine.DataDir, "verification.txt")) == "files=2 errors=0", "report");
        File.AppendAllText(Path.Combine(Engine.DataDir, "libraries", "game-standin.jar"), "x");
        File.AppendAllText(Path.Combine(Engine.DataDir, "game", "config", "realm.cfg"), "x");
        Check(Launcher(null, 60, "--verify-client", Engine.DataDir) == 1, "changed");
        Check(File.ReadAllText(Path.Combine(Engine.DataDir, "verification.txt")) == "files=2 errors=1", "a changed seed file is no error");
    }
    static void Job11PrepareClient() {
        Check(Launcher(null, 60, "--prepare-client", Engine.DataDir) == 0, "exit");
        Check(Engine.LocalRelease().files.All(f => Engine.Hash(Path.Combine(Engine.DataDir, f.path)) == f.sha256), "files");
    }
    static void Job12SelfTest() {
        string report = Path.Combine(Out, "self-test.txt");
        File.Delete(report);
        Check(Launcher(null, 60, "--self-test") == 0, "exit");
        string text = File.ReadAllText(report);
        Check(text.StartsWith("PASS:") && System.Text.RegularExpressions.Regex.IsMatch(text, "Работает · \\d+ / 20 игроков\nПерезапуск через \\d ч \\d+ мин$"), text);
    }
    static string Install() {
        string root = Path.GetDirectoryName(Engine.UserDir);
        File.Copy(Path.Combine(Out, "Launcher.exe"), Path.Combine(root, "Launcher.exe"));
        File.Copy(Path.Combine(Out, "installation.marker"), Path.Combine(root, "installation.marker"));
        Engine.BaseDir = root;
        return root;
    }
    static int Updater(string root, string version) {
        var info = new ProcessStartInfo("mono", Path.Combine(Out, "Updater.exe") + " " + version + " 0 --root " + Engine.Quote(root) + " --ready " + Guid.NewGuid().ToString("N") + " --test") { UseShellExecute = false };
        using (var p = Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }
    }
    static void Job13SelfUpdate() {
        string root = Install(), launcher = Path.Combine(root, "Launcher.exe"), before = Engine.Hash(launcher);
        Check(LauncherUpdate.Stage() == "0.1.31", "staged");
        Check(Updater(root, "0.1.31") == 1, "the probe fails under Mono");
        Check(Engine.Hash(launcher) == before, "rolled back");
        Check(File.ReadAllText(Path.Combine(Engine.UserDir, "updates", "failed-version.txt")) == "0.1.31", "failed version");
        Check(File.ReadAllText(Path.Combine(Engine.UserDir, "updater-error.txt")).Contains("Новая версия не прошла проверку запуска."), "error file");
        Check(Throws<IOException>(() => LauncherUpdate.Stage()).Message.StartsWith("Предыдущий запуск этой версии не удался."), "a failed version is not staged again");
    }

    static void RuleSafePathRefusals() {
        foreach (string bad in new[] { "../escape", "C:/escape", "/etc/passwd", "\\escape", "game/../../escape", "" }) { Throws<InvalidDataException>(() => Engine.SafePath(Engine.DataDir, bad)); }
        Check(Engine.SafePath(Engine.DataDir, "game/../libraries/a.jar") == Path.Combine(Engine.DataDir, "libraries", "a.jar"), "inside");
    }
    static void RuleVerifyRefusesTamperedManifest() {
        byte[] raw = Engine.Bytes("https://realm-launcher.example/manifest.json"), signature = Engine.Bytes("https://realm-launcher.example/manifest.sig");
        Engine.Verify(raw, signature);
        raw[raw.Length - 2] ^= 1;
        Throws<InvalidDataException>(() => Engine.Verify(raw, signature));
    }
    static void RuleValidateRefusals() {
        Func<string, LauncherDescriptor> validate = json => { byte[] raw = Encoding.UTF8.GetBytes(json); return LauncherUpdate.Validate(raw, Sign(raw)); };
        string sha = new string('a', 64);
        Check(validate("{\"version\":\"0.2.0\",\"path\":\"launcher/0.2.0/Launcher.exe\",\"sha256\":\"" + sha + "\",\"size\":200000}").version == "0.2.0", "valid");
        foreach (string bad in new[] {
            "{\"version\":\"0.2\",\"path\":\"launcher/0.2/Launcher.exe\",\"sha256\":\"" + sha + "\",\"size\":200000}",
            "{\"version\":\"0.2.0\",\"path\":\"launcher/0.3.0/Launcher.exe\",\"sha256\":\"" + sha + "\",\"size\":200000}",
            "{\"version\":\"0.2.0\",\"path\":\"launcher/0.2.0/Launcher.exe\",\"sha256\":\"" + sha.ToUpperInvariant() + "\",\"size\":200000}",
            "{\"version\":\"0.2.0\",\"path\":\"launcher/0.2.0/Launcher.exe\",\"sha256\":\"" + sha + "\",\"size\":99999}",
            "{\"version\":\"0.2.0\",\"path\":\"launcher/0.2.0/Launcher.exe\",\"sha256\":\"" + sha + "\",\"size\":33554433}" }) {
            Check(Throws<InvalidDataException>(() => validate(bad)).Message == "Некорректное обновление лаунчера.", bad);
        }
        byte[] good = Encoding.UTF8.GetBytes("{\"version\":\"0.2.0\"}"), signature = Sign(good);
        Check(Throws<InvalidDataException>(() => LauncherUpdate.Validate(Encoding.UTF8.GetBytes("{\"version\":\"0.2.1\"}"), signature)).Message == "Подпись обновления не совпадает.", "signature");
        Check(Throws<InvalidDataException>(() => LauncherUpdate.Validate(new byte[8193], signature)).Message == "Слишком большой манифест.", "size");
    }
    static void RuleUpdaterRefusals() {
        string root = Install();
        Check(LauncherUpdate.Stage() == "0.1.31", "staged");
        string staged = Path.Combine(Engine.UserDir, "updates", "0.1.31"), exe = Path.Combine(staged, "Launcher.exe"), error = Path.Combine(Engine.UserDir, "updater-error.txt");
        byte[] original = File.ReadAllBytes(exe);
        File.AppendAllText(exe, "x");
        Check(Updater(root, "0.1.31") == 1 && File.ReadAllText(error).Contains("Неверная контрольная сумма."), "hash");
        File.WriteAllBytes(exe, original);
        File.Copy(Path.Combine(Stubs, "out", "next", "Launcher.exe"), Path.Combine(root, "Launcher.exe"), true);
        Check(Updater(root, "0.1.31") == 1 && File.ReadAllText(error).Contains("Обновление на старую версию запрещено."), "older or same version");
        File.WriteAllText(Path.Combine(staged, "release.sig"), "forged");
        Check(Updater(root, "0.1.31") == 1 && File.ReadAllText(error).Contains("Подпись обновления не совпадает."), "signature");
        Check(!File.Exists(Path.Combine(root, "Launcher.previous.exe")), "nothing swapped");
    }
    static void RuleOfflineUuid() {
        Check(Engine.OfflineUuid("elrotec") == "92fc2dce-6f44-3bc8-ae06-c1a911029ef0", "elrotec");
        Check(Engine.OfflineUuid("Notch") != Engine.OfflineUuid("notch"), "case matters");
    }
    static void RuleUpdateHashCheckAndSeedFiles() {
        var release = Engine.Update(null, CancellationToken.None);
        string jar = Path.Combine(Engine.DataDir, "libraries", "game-standin.jar"), seed = Path.Combine(Engine.DataDir, "game", "config", "realm.cfg");
        File.WriteAllText(jar, "changed"); File.WriteAllText(seed, "player's own settings");
        var reports = new List<TransferProgress>();
        Engine.Update(new SyncProgress(reports), CancellationToken.None);
        Check(Engine.Hash(jar) == release.files.First(f => f.path.EndsWith(".jar")).sha256, "changed file restored");
        Check(File.ReadAllText(seed) == "player's own settings", "seed file kept");
        Check(reports.Last().percent == 100 && reports.Any(r => r.text.StartsWith("Загрузка libraries/game-standin.jar")), "progress");
        File.Delete(seed);
        Engine.Update(null, CancellationToken.None);
        Check(File.Exists(seed), "missing seed file restored");
    }
    class SyncProgress : IProgress<TransferProgress> {
        readonly List<TransferProgress> list;
        public SyncProgress(List<TransferProgress> list) { this.list = list; }
        public void Report(TransferProgress value) { lock (list) { list.Add(value); } }
    }
    static void RuleServerStatusCountdown() {
        Check(Engine.ServerStatus(new DateTime(2026, 1, 1, 20, 59, 0, DateTimeKind.Utc)).EndsWith("Перезапуск через 0 ч 1 мин"), "before midnight in Moscow");
        Check(Engine.ServerStatus(new DateTime(2026, 1, 1, 3, 0, 0, DateTimeKind.Utc)).EndsWith("Перезапуск через 6 ч 0 мин"), "at a restart");
        Check(Engine.ServerStatus(new DateTime(2026, 1, 1, 4, 30, 0, DateTimeKind.Utc)).EndsWith("Перезапуск через 4 ч 30 мин"), "between");
        string address = Environment.GetEnvironmentVariable("REALM_GAME_SERVER");
        Environment.SetEnvironmentVariable("REALM_GAME_SERVER", "127.0.0.1:1");
        try { Throws<Exception>(() => Engine.ServerStatus()); } finally { Environment.SetEnvironmentVariable("REALM_GAME_SERVER", address); }
    }
    static void RuleAccountsCallErrors() {
        var session = Registered();
        Check(Throws<InvalidOperationException>(() => Accounts.Login(session.nickname, "other-horse", "other-horse", true)).Message == "Этот ник уже занят.", "taken nickname");
        Check(Throws<InvalidOperationException>(() => Accounts.Login(NewNickname(), "correct-horse", "other-horse", true)).Message == "Пароли не совпадают.", "confirmation");
        Check(Throws<InvalidOperationException>(() => Accounts.Call<Dictionary<string, object>>("play", new { id = "technomagicrpg" }, "expired")).Message == "Сессия истекла. Войди снова.", "expired token");
    }
    static void RuleWriteServersFormat() {
        Accounts.WriteServers(new RealmProfile { servers = new[] { new RealmServer { name = "A", address = "h:1" } } });
        byte[] expected = { 10, 0, 0, 9, 0, 7, (byte)'s', (byte)'e', (byte)'r', (byte)'v', (byte)'e', (byte)'r', (byte)'s', 10, 0, 0, 0, 1,
            8, 0, 4, (byte)'n', (byte)'a', (byte)'m', (byte)'e', 0, 1, (byte)'A', 8, 0, 2, (byte)'i', (byte)'p', 0, 3, (byte)'h', (byte)':', (byte)'1',
            1, 0, 11, (byte)'h', (byte)'i', (byte)'d', (byte)'e', (byte)'A', (byte)'d', (byte)'d', (byte)'r', (byte)'e', (byte)'s', (byte)'s', 0, 0, 0 };
        Check(File.ReadAllBytes(Path.Combine(Engine.DataDir, "game", "servers.dat")).SequenceEqual(expected), "NBT bytes");
    }
}
