using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public static class GameGraphics {
    public static readonly string[] Ids = { "performance", "balanced", "quality", "scenic", "ultra" };
    public static readonly string[] Names = { "Производительность", "Баланс", "Качество", "Пейзажи", "Ультра" };
    public static readonly string[] Hints = {
        "Без шейдеров: больше кадров на слабом компьютере.",
        "Лёгкое освещение без заметной потери кадров.",
        "Мягкие тени и отражения для средней видеокарты.",
        "Объёмный свет и дальняя прорисовка.",
        "Все эффекты: нужна мощная видеокарта."
    };
    public static readonly string[] SystemMemoryAdvice = { "Компьютеру: от 8 ГБ", "Компьютеру: от 8 ГБ", "Компьютеру: от 12 ГБ", "Компьютеру: от 16 ГБ", "Компьютеру: от 16 ГБ" };
    public static readonly string[] GameMemoryAdvice = { "2–3 ГБ", "3–4 ГБ", "3–4 ГБ", "4–6 ГБ", "4–6 ГБ" };
    public static readonly string[] IntelCpu = { "Core i3-6100", "Core i5-7400", "Core i5-9400F", "Core i5-12400F", "Core i7-12700K" };
    public static readonly string[] AmdCpu = { "Ryzen 3 1200", "Ryzen 5 1600", "Ryzen 5 3600", "Ryzen 5 5600X", "Ryzen 7 5800X" };
    public static readonly string[] NvidiaGpu = { "GeForce GTX 750 Ti", "GeForce GTX 1050 Ti", "GeForce GTX 1660", "GeForce RTX 3060", "GeForce RTX 4070" };
    public static readonly string[] AmdGpu = { "Radeon RX 550", "Radeon RX 570", "Radeon RX 5600 XT", "Radeon RX 6700 XT", "Radeon RX 7800 XT" };
    static readonly int[] RenderDistance = { 6, 8, 10, 12, 16 };

    static string SelectionFile { get { return Path.Combine(Engine.UserDir, "graphics-profile.txt"); } }
    public static string Requested(string id) {
        if (Ids.Contains(id)) { return id; }
        string saved = File.Exists(SelectionFile) ? File.ReadAllText(SelectionFile).Trim() : null;
        return Ids.Contains(saved) ? saved : Ids[1];
    }
    public static int Index(string id) { return Math.Max(0, Array.IndexOf(Ids, id)); }
    public static void SaveSelection(string id) {
        Directory.CreateDirectory(Engine.UserDir);
        File.WriteAllText(SelectionFile, Requested(id));
    }
    public static void Prepare(Preferences prefs, IProgress<TransferProgress> progress, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        int level = Index(Requested(prefs.graphicsProfile));
        if (progress != null) { progress.Report(new TransferProgress { percent = 100, text = "Настраиваем графику: " + Names[level] }); }
        string game = Path.Combine(Engine.DataDir, "game"), path = Path.Combine(game, "options.txt");
        Directory.CreateDirectory(game);
        var options = new Dictionary<string, string>();
        if (File.Exists(path)) {
            foreach (string line in File.ReadAllLines(path)) {
                int colon = line.IndexOf(':');
                if (colon > 0) { options[line.Substring(0, colon)] = line.Substring(colon + 1); }
            }
        }
        options["renderDistance"] = RenderDistance[level].ToString();
        options["fancyGraphics"] = level > 0 ? "true" : "false";
        options["ao"] = Math.Min(level, 2).ToString();
        options["particles"] = Math.Max(0, 2 - level).ToString();
        options["fullscreen"] = prefs.fullscreen ? "true" : "false";
        File.WriteAllLines(path + ".next", options.Select(o => o.Key + ":" + o.Value));
        if (File.Exists(path)) { File.Replace(path + ".next", path, null); } else { File.Move(path + ".next", path); }
    }
}
