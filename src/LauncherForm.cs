/*
 * Builds the launcher's main window: a header, showcase panels, a build picker, a server status
 * line, a progress bar and action buttons. The "Играть" and "Проверить файлы" buttons both go
 * through Run, which saves preferences, locks the inputs, and runs Engine.Update on a worker
 * thread while progress is shown on the UI thread. When launching, Run also prepares the chosen
 * profile, writes its servers and starts the game. The operation field acts as a busy flag: it is
 * non-null only while Run works, and logout, settings and closing check it. Memory and nickname
 * are kept in preferences.json under Engine.UserDir, which is read once here and rewritten on save
 * and on each Run.
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public class LauncherForm : RealmWindow {
    Label status, server, brand, nickname;
    RealmProgress progress;
    ComboBox memory, profiles;
    Button play, repair, cancel;
    /// <summary>
    /// In preview mode the window appears without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return Engine.PreviewMode; } }
    Preferences prefs;
    /// <summary>
    /// Created at the start of Run's update and disposed and cleared in its finally block, so null
    /// means no download or launch is in progress.
    /// </summary>
    CancellationTokenSource operation;
    /// <summary>
    /// The last process started by Run; while it is still running, Run refuses to start again.
    /// </summary>
    Process game;

    public LauncherForm() {
        Text = "Northglow — лаунчер";
        ClientSize = new Size(1080, 650);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = RealmTheme.Background;
        ForeColor = RealmTheme.Ink;
        Font = new Font("Segoe UI", 10f);
        // Scaling is off so the fixed pixel bounds below match the 1080×650 client area exactly.
        AutoScaleMode = AutoScaleMode.None;

        brand = LabelAt("NORTHGLOW", 28, 19, 300, 31, 18f, true);
        brand.ForeColor = RealmTheme.Amber;
        LabelAt("ИГРОВОЙ ПРОЕКТ", 30, 51, 270, 18, 8f, true).ForeColor = RealmTheme.Muted;
        Button projects = ButtonAt("Наши сборки", 345, 23, 150, 36, false);
        projects.ForeColor = RealmTheme.Violet;
        Button site = ButtonAt("Сайт проекта ↗", 508, 23, 150, 36, false);
        site.Click += delegate { Process.Start("https://game-portal.example/"); };
        nickname = new Label { Bounds = new Rectangle(799, 25, 145, 28), BackColor = Color.Transparent,
            ForeColor = RealmTheme.Ink, Font = new Font("Segoe UI", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
        Controls.Add(nickname);
        Button logout = ButtonAt("Выйти", 961, 22, 91, 37, false);
        // Ignored while Run is busy; the button is disabled before the await so a second click
        // cannot log out twice, and the window closes after Logout returns from the worker thread.
        logout.Click += async delegate {
            if (operation != null) { return; }
            logout.Enabled = false;
            await Task.Run(delegate { Accounts.Logout(); });
            Close();
        };

        NightPanel showcase = new NightPanel { Bounds = new Rectangle(0, 87, 307, 449) };
        Controls.Add(showcase);
        showcase.Controls.Add(new Label { Text = "ВЫБРАННАЯ СБОРКА", Bounds = new Rectangle(26, 24, 270, 23),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = RealmTheme.Amber, BackColor = Color.Transparent });
        Label mark = new Label { Text = "TECHNO\nMAGIC RPG", Bounds = new Rectangle(25, 245, 270, 87),
            Font = new Font("Segoe UI", 26f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent };
        showcase.Controls.Add(mark);
        showcase.Controls.Add(new Label { Text = "Технологии. Древняя магия.\nТвой путь в неизвестность.",
            Bounds = new Rectangle(27, 344, 260, 49), Font = new Font("Segoe UI", 10f), ForeColor = Color.FromArgb(196, 208, 213), BackColor = Color.Transparent });
        showcase.Controls.Add(new Label { Text = "MINECRAFT 1.7.10", Bounds = new Rectangle(27, 411, 260, 21),
            Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = RealmTheme.Violet, BackColor = Color.Transparent });

        LabelAt("Наши сборки", 340, 103, 500, 34, 22f, true);
        LabelAt("Выбери свой мир и начни приключение", 342, 146, 650, 24, 10f, false).ForeColor = RealmTheme.Muted;
        profiles = new ComboBox { Bounds = new Rectangle(343, 186, 701, 32), DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = RealmTheme.Panel, ForeColor = RealmTheme.Ink, FlatStyle = FlatStyle.Flat };
        // The account's profiles are used when there are any; otherwise one built-in profile is
        // added, so the picker always has an item and SelectedIndex = 0 is valid.
        if (Accounts.Current != null && Accounts.Current.profiles != null && Accounts.Current.profiles.Length > 0) {
            profiles.Items.AddRange(Accounts.Current.profiles);
        } else {
            profiles.Items.Add(new RealmProfile {
                id = "technomagicrpg",
                title = "TechnoMagicRPG",
                minecraft = "1.7.10",
                servers = new[] { new RealmServer { name = "TechnoMagicRPG", address = "192.168.50.40:25565" } }
            });
        }
        profiles.SelectedIndex = 0;
        Controls.Add(profiles);
        // Owner drawing lets the items use the theme's panel colour instead of the system list
        // colours.
        profiles.DrawMode = DrawMode.OwnerDrawFixed;
        profiles.ItemHeight = 25;
        profiles.DrawItem += delegate(object s, DrawItemEventArgs e) {
            // Index is -1 when there is no item to paint, so nothing is drawn.
            if (e.Index < 0) { return; }
            using (SolidBrush background = new SolidBrush(RealmTheme.Panel)) {
                e.Graphics.FillRectangle(background, e.Bounds);
            }
            // Each item's ToString text is drawn 10 pixels in from the left edge and centred
            // vertically.
            TextRenderer.DrawText(e.Graphics, profiles.Items[e.Index].ToString(), Font,
                new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                RealmTheme.Ink, TextFormatFlags.VerticalCenter);
        };
        // The list is only dropped open while the picker is enabled, so it stays shut while Run
        // has it locked.
        projects.Click += delegate { profiles.Focus(); if (profiles.Enabled) { profiles.DroppedDown = true; } };
        NightPanel hero = new NightPanel { Bounds = new Rectangle(343, 233, 701, 230), Cursor = Cursors.Hand };
        Controls.Add(hero);
        hero.Controls.Add(new Label { Text = "TECHNOMAGIC RPG", Bounds = new Rectangle(24, 95, 640, 42),
            Font = new Font("Segoe UI", 25f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent });
        hero.Controls.Add(new Label { Text = "ТЕХНОЛОГИИ   /   МАГИЯ   /   ПРИКЛЮЧЕНИЯ",
            Bounds = new Rectangle(27, 149, 640, 24), Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(205, 218, 222), BackColor = Color.Transparent });
        hero.Controls.Add(new Label { Text = "✓  ВЫБРАНО     ·     1.7.10", Bounds = new Rectangle(27, 191, 640, 22),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = RealmTheme.Violet, BackColor = Color.Transparent });

        server = LabelAt("Проверяем доступность сервера…", 343, 477, 690, 25, 10f, false);
        server.ForeColor = Color.FromArgb(111, 198, 185);
        LabelAt("Твоя сборка обновляется автоматически перед запуском.", 343, 508, 690, 21, 9f, false).ForeColor = RealmTheme.Muted;

        progress = new RealmProgress { Bounds = new Rectangle(28, 554, 1024, 5) };
        Controls.Add(progress);
        status = LabelAt("Готов к приключению. Нажми «Играть».", 28, 570, 700, 32, 10f, false);
        status.ForeColor = RealmTheme.Muted;

        repair = ButtonAt("Проверить файлы", 28, 609, 152, 28, false);
        cancel = ButtonAt("Отменить", 190, 609, 100, 28, false); cancel.Visible = false;
        Button options = ButtonAt("Настройки", 320, 609, 120, 28, false);
        Button folder = ButtonAt("Папка игры", 451, 609, 120, 28, false);
        // The folder is created first so Explorer opens even before anything has been downloaded,
        // and the path is quoted for Explorer's command line.
        folder.Click += delegate { Directory.CreateDirectory(Engine.DataDir); Process.Start("explorer.exe", Engine.Quote(Engine.DataDir)); };
        Button logs = ButtonAt("Логи", 582, 609, 65, 28, false);
        logs.Click += delegate {
            string folderName = Path.Combine(Engine.DataDir, "launcher-logs");
            Directory.CreateDirectory(folderName);
            Process.Start("explorer.exe", Engine.Quote(folderName));
        };

        // This combo is never placed on the form. The settings dialog adds it and then removes it
        // before the dialog is disposed, so the control survives and keeps its selection between
        // openings.
        memory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = RealmTheme.Panel,
            ForeColor = RealmTheme.Ink, FlatStyle = FlatStyle.Flat };
        memory.Items.AddRange(new[] { "3 ГБ", "4 ГБ", "6 ГБ", "8 ГБ" });
        prefs = new Preferences();
        string preferenceFile = Path.Combine(Engine.UserDir, "preferences.json");
        // Any read or parse failure is swallowed and leaves the defaults from new Preferences().
        try { if (File.Exists(preferenceFile)) { prefs = Engine.Json.Deserialize<Preferences>(File.ReadAllText(preferenceFile)); } } catch { }
        nickname.Text = Accounts.Current == null ? prefs.nickname : Accounts.Current.nickname;
        // Parallel to the memory items: index 0–3 maps to 3072, 4096, 6144 and 8192 MB.
        int[] sizes = { 3072, 4096, 6144, 8192 };
        // An unlisted stored value makes IndexOf return -1, which is clamped to 0: 5000 selects "3
        // ГБ", while 6144 selects index 2, "6 ГБ".
        memory.SelectedIndex = Math.Max(0, Array.IndexOf(sizes, prefs.memoryMb));
        options.Click += delegate {
            // Settings cannot be opened while Run is busy, because the memory combo is locked
            // then.
            if (operation != null) { return; }
            using (Form dialog = new Form {
                Text = "Настройки лаунчера", ClientSize = new Size(450, 260), FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                BackColor = RealmTheme.Background, ForeColor = RealmTheme.Ink, Font = Font
            }) {
                dialog.Controls.Add(new Label { Text = "Память для Minecraft", Bounds = new Rectangle(28, 24, 390, 30), Font = new Font("Segoe UI", 17f, FontStyle.Bold) });
                dialog.Controls.Add(new Label { Text = "Для TechnoMagicRPG рекомендуем 4–6 ГБ.", Bounds = new Rectangle(29, 65, 390, 30), ForeColor = RealmTheme.Muted });
                memory.Bounds = new Rectangle(30, 110, 390, 32);
                dialog.Controls.Add(memory);
                RealmButton save = new RealmButton { Text = "Сохранить", Accent = true, Bounds = new Rectangle(30, 178, 390, 48),
                    ForeColor = RealmTheme.Background, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
                dialog.Controls.Add(save);
                save.Click += delegate {
                    // The selected index is mapped back through sizes, and the whole preferences
                    // object is saved, not just the memory value.
                    prefs.memoryMb = sizes[memory.SelectedIndex];
                    Directory.CreateDirectory(Engine.UserDir);
                    File.WriteAllText(preferenceFile, Engine.Json.Serialize(prefs));
                    dialog.Close();
                };
                // ShowDialog blocks until the dialog closes. The combo is then detached before the
                // using block disposes the dialog.
                dialog.ShowDialog(this);
                dialog.Controls.Remove(memory);
            }
        };
        play = ButtonAt("ИГРАТЬ  →", 788, 577, 264, 60, true);
        play.Click += async delegate { await Run(true); };
        repair.Click += async delegate { await Run(false); };
        cancel.Click += delegate { if (operation != null) { operation.Cancel(); } };
        // In preview mode nothing is fetched. The server check runs off the UI thread and any
        // exception shows the unreachable message. If the local release cannot be read, the
        // default status text stays.
        Shown += async delegate {
            if (Engine.PreviewMode) { return; }
            try { server.Text = await Task.Run(delegate { return Engine.ServerStatus(); }); }
            catch { server.Text = "Сервер недоступен — проверь домашнюю сеть"; }
            try { Release local = Engine.LocalRelease(); status.Text = "Готов к игре · версия сборки " + local.release; }
            catch { }
        };
        // Closing during an operation only requests cancellation and refuses to close. The user
        // has to close again once Run's finally block has cleared operation.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (operation != null) {
                operation.Cancel();
                e.Cancel = true;
                status.Text = "Отменяем загрузку… Дождись завершения.";
            }
        };
    }

    /// <summary>
    /// Blank text and the placeholder "Локальный проект" are ignored. Otherwise the header shows
    /// the name in upper case and the title bar gets the launcher suffix.
    /// </summary>
    public void SetBrand(string text) {
        if (!string.IsNullOrWhiteSpace(text) && text != "Локальный проект") {
            brand.Text = text.ToUpperInvariant();
            Text = text + " — лаунчер";
        }
    }

    /// <summary>
    /// Adds a transparent label straight onto the form and returns it so callers can adjust its
    /// colour.
    /// </summary>
    Label LabelAt(string text, int x, int y, int w, int h, float size, bool bold) {
        Label label = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), BackColor = Color.Transparent };
        Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Accent buttons get an amber background with dark 14 pt bold text; all others use the panel
    /// colour with 9 pt regular text and no border.
    /// </summary>
    Button ButtonAt(string text, int x, int y, int w, int h, bool accent) {
        RealmButton button = new RealmButton();
        button.Accent = accent;
        button.Text = text;
        button.Bounds = new Rectangle(x, y, w, h);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = accent ? RealmTheme.Amber : RealmTheme.Panel;
        button.ForeColor = accent ? Color.FromArgb(24, 23, 23) : Color.FromArgb(211, 217, 225);
        button.Cursor = Cursors.Hand;
        button.Font = new Font("Segoe UI", accent ? 14 : 9, accent ? FontStyle.Bold : FontStyle.Regular);
        button.FlatAppearance.BorderSize = 0;
        Controls.Add(button);
        return button;
    }

    async Task Run(bool launch) {
        // A second game is never started while the first process is still alive.
        if (game != null && !game.HasExited) {
            status.Text = "Игра уже запущена.";
            return;
        }
        // A logged-in account's nickname always wins; without an account, the label text, which
        // came from the preferences, is used.
        prefs.nickname = Accounts.Current == null ? nickname.Text.Trim() : Accounts.Current.nickname;
        // Uses the same index-to-megabytes mapping as the settings dialog.
        prefs.memoryMb = new[] { 3072, 4096, 6144, 8192 }[memory.SelectedIndex];
        // Requires 3–16 ASCII letters, digits or underscores, so "Steve_01" passes and "Ив" fails.
        // A failed check returns before anything is saved or locked.
        if (!Regex.IsMatch(prefs.nickname, "^[A-Za-z0-9_]{3,16}$")) {
            status.Text = "Ник: 3–16 букв латиницей, цифр или подчёркиваний.";
            return;
        }
        Directory.CreateDirectory(Engine.UserDir);
        File.WriteAllText(Path.Combine(Engine.UserDir, "preferences.json"), Engine.Json.Serialize(prefs));
        // These inputs are unlocked again in the finally block, whatever the outcome.
        play.Enabled = repair.Enabled = nickname.Enabled = memory.Enabled = profiles.Enabled = false;
        cancel.Visible = true;
        operation = new CancellationTokenSource();
        // The Progress object is created on the UI thread, so the callback updates the controls
        // there. The percentage is clamped, so 130 shows as 100 and -5 as 0.
        Progress<TransferProgress> reporter = new Progress<TransferProgress>(delegate(TransferProgress p) {
            progress.Value = Math.Max(0, Math.Min(100, p.percent));
            status.Text = p.text;
        });
        try {
            status.Text = "Подключение к серверу обновлений…";
            // Cancelling the token makes this throw OperationCanceledException, which leads to the
            // "cancelled" message below.
            Release release = await Task.Run(delegate { return Engine.Update(reporter, operation.Token); });
            SetBrand(release.displayName);
            // A file check stops here; the finally block still unlocks the controls.
            if (!launch) { return; }
            // Launching needs an account. The exception surfaces as an "Ошибка:" status message.
            if (Accounts.Current == null) { throw new InvalidOperationException("Сначала войди в аккаунт."); }
            RealmProfile chosen = (RealmProfile)profiles.SelectedItem;
            await Task.Run(delegate { Accounts.Prepare(chosen); });
            Accounts.WriteServers(chosen);
            // The callback may arrive from another thread, so it is marshalled with BeginInvoke,
            // skipped once the form is disposed, and re-enables the play button.
            game = Engine.StartGame(release, prefs, delegate(string message) {
                if (!IsDisposed) { BeginInvoke(new Action(delegate { status.Text = message; play.Enabled = true; })); }
            }, false);
            status.Text = "В Minecraft открой «Сетевая игра» и выбери сервер.";
        }
        catch (OperationCanceledException) { status.Text = "Загрузка отменена. Готовые файлы сохранены."; }
        catch (Exception e) { status.Text = "Ошибка: " + e.GetBaseException().Message; }
        finally {
            // Clearing the field ends the busy state that logout, settings and closing check.
            operation.Dispose();
            operation = null;
            play.Enabled = repair.Enabled = nickname.Enabled = memory.Enabled = profiles.Enabled = true;
            cancel.Visible = false;
        }
    }
}
