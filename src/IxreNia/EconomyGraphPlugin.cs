/*
 * Hosts the economy archive as a BepInEx plug-in: it binds the config entries, hands ledger
 * callbacks to LedgerHost, applies the Harmony patches and toggles LogView with the parsed hotkey.
 * A postfix on the game's resource-add check queues each kept add of the run's pay tag in
 * PendingLog. Update writes that queue to the economy log every ten unscaled seconds, and quitting
 * writes it once more. LoadRunGraph reads the log back into cumulative income and expense points
 * for one run. DrawGraph, called each frame, redraws them into LogView's graph pane only after the
 * run, the side or the pane has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MiviTor;
using Tax;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxreNia;

/// <summary>
/// The plug-in: binds the config, wires the tax ledger, applies the Harmony patches and opens
/// the archive with its hotkey.
/// </summary>
[BepInPlugin(Guid, "LwfEconomy", "1.0.0")]
internal sealed class EconomyGraphPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The same string identifies the plug-in and the Harmony instance that owns every patch made
    /// here.
    /// </summary>
    internal const string Guid = "ixrenia.lwfeconomy";

    internal static EconomyGraphPlugin Instance;
    internal static ManualLogSource Log;

    internal static ConfigEntry<bool> ShowCleared, ShowBankrupt, ShowAbandoned, ShowHidden, OnlyFavorites;
    internal static ConfigEntry<bool> ShowFullNumbers, ShowCraftRate, ShowPactEffects, ShowGrid;
    internal static ConfigEntry<int> PlaybackSpeed;
    internal static ConfigEntry<string> ArchiveKey;
    internal static ConfigEntry<bool> SaveLedger, TraceLedger;

    private Hotkey _hotkey;
    private Sprite _taxFace;

    // The economy log: each add of the run's pay tag that the game kept, as "UTC time<TAB>amount".
    private const string EconomyLogName = "economy.log";
    private const float FlushEvery = 10f;
    /// <summary>
    /// Static because the Harmony postfix is static. Lines leave the queue only after a successful
    /// write, so a failed write keeps them for the next flush.
    /// </summary>
    private static readonly List<string> PendingLog = new List<string>();
    /// <summary>
    /// Starts at zero, so the first Update flushes at once; with nothing queued that returns early.
    /// </summary>
    private float _nextFlush;

    // The opened run's cumulative income and expense, as (seconds from its start, total).
    private RunSummary _graphRun;
    private readonly List<Vector2> _income = new List<Vector2>();
    private readonly List<Vector2> _expense = new List<Vector2>();
    private bool _expenseSide;
    /// <summary>
    /// These three fields record what DrawGraph last drew. LoadRunGraph nulls _drawnArea so that
    /// reloading the same run still forces a redraw.
    /// </summary>
    private RectTransform _drawnArea;
    private RunSummary _drawnRun;
    private bool _drawnSide;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        ShowCleared = Config.Bind("Archive", "ShowCleared", true, "List the runs that repaid the debt.");
        ShowBankrupt = Config.Bind("Archive", "ShowBankrupt", true, "List the runs lost when time ran out.");
        ShowAbandoned = Config.Bind("Archive", "ShowAbandoned", true, "List the runs given up.");
        ShowHidden = Config.Bind("Archive", "ShowHidden", false, "List the hidden runs too.");
        OnlyFavorites = Config.Bind("Archive", "OnlyFavorites", false, "List only the starred runs.");
        ShowFullNumbers = Config.Bind("Archive", "ShowFullNumbers", false, "Write 1,234 rather than 1.2K.");
        ShowCraftRate = Config.Bind("Archive", "ShowCraftRate", false, "Show crafts per second rather than seconds per craft.");
        ShowPactEffects = Config.Bind("Archive", "ShowPactEffects", false, "Show the effect texts on the pact cards.");
        ShowGrid = Config.Bind("Archive", "ShowGrid", false, "Draw the grid on the factory map.");
        PlaybackSpeed = Config.Bind("Archive", "PlaybackSpeed", 100, "Speed of the factory map's playback, in percent: 25, 50, 100, 200 or 400.");
        ArchiveKey = Config.Bind("Archive", "Hotkey", "F10", "The key that opens and closes the archive, such as F10 or Shift+F8; empty for none.");
        SaveLedger = Config.Bind("Ledger", "Save", true, "Save what the taxes took in each run beside the run.");
        TraceLedger = Config.Bind("Ledger", "Trace", false, "Log every tax as it is applied and booked.");
        // _hotkey is parsed only here, so a later change to the Hotkey entry is not picked up by
        // this instance; null means no key.
        _hotkey = Hotkey.Parse(ArchiveKey.Value);

        LedgerHost.Log = Log;
        // The delegates read the config on each call, so switching Trace or Save takes effect
        // without rebinding.
        LedgerHost.TraceEnabled = () => TraceLedger.Value;
        LedgerHost.SaveEnabled = () => SaveLedger.Value;
        LedgerHost.RunStarting = LogView.CacheTaxFaces;

        Harmony harmony = new Harmony(Guid);
        // TaxHooks receives the same Harmony instance before PatchAll applies this assembly's
        // attribute patches, such as ResourceAddPatch.
        TaxHooks.Init(harmony);
        harmony.PatchAll(typeof(EconomyGraphPlugin).Assembly);
        Log.LogInfo("[plugin] loaded, hotkey " + (_hotkey != null ? _hotkey.ToString() : "none"));
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        // Because of the else-if, a frame where both the hotkey and Escape are pressed only
        // toggles the view.
        if (_hotkey != null && _hotkey.WasPressedThisFrame(keyboard))
        {
            if (LogView.IsOpen) LogView.Close();
            else LogView.Open();
        }
        else if (LogView.IsOpen && keyboard != null && keyboard[Key.Escape].wasPressedThisFrame)
        {
            LogView.OnEscape();
        }
        // Unscaled time keeps flushing while the game is paused with a time scale of zero.
        if (Time.unscaledTime >= _nextFlush)
        {
            FlushEconomyLog();
            _nextFlush = Time.unscaledTime + FlushEvery;
        }
        DrawGraph();
    }

    private void OnApplicationQuit()
    {
        // Flushing after the ledger save writes the adds queued since the last ten-second flush,
        // which would otherwise be lost.
        LedgerFile.SaveRun("game quit");
        FlushEconomyLog();
    }

    private static string EconomyLogPath() => Path.Combine(Path.Combine(Paths.BepInExRootPath, "LwfEconomy"), EconomyLogName);

    /// <summary>Every resource add passes here; the kept adds of the run's pay tag are logged.</summary>
    [HarmonyPatch(typeof(TaxResourceRecordCutService), "ShouldCancelResourceAdd")]
    private static class ResourceAddPatch
    {
        private static void Postfix(bool __result, string tagID, int actualDelta)
        {
            // A true result means the add was cancelled, so only kept, non-zero adds are logged.
            // The run's pay tag is used, or PayTag() when that is null.
            if (__result || actualDelta == 0 || tagID != (LedgerHost.RunPayTag ?? LedgerHost.PayTag())) return;
            // The round-trip format keeps the UTC kind, so LoadRunGraph's RoundtripKind parse
            // reads the time back unshifted. Expenses are written with their minus sign.
            PendingLog.Add(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\t" + actualDelta.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void FlushEconomyLog()
    {
        if (PendingLog.Count == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EconomyLogPath()));
            File.AppendAllLines(EconomyLogPath(), PendingLog);
            PendingLog.Clear();
        }
        catch (Exception ex) { Log.LogWarning("[graph] cannot write the economy log: " + ex.Message); }
    }

    /// <summary>
    /// Reads the logged adds from the end of the run before (the run's own start when there is
    /// none) to this run's end. True when any fell in that window.
    /// </summary>
    internal bool LoadRunGraph(RunSummary run)
    {
        // Flushing first makes adds that are still queued part of the read.
        FlushEconomyLog();
        _graphRun = run;
        _drawnArea = null;
        _income.Clear();
        _expense.Clear();
        // The window opens at the previous run's end, so adds made between runs count with
        // negative seconds. MinValue means there is no previous run.
        DateTime from = RunData.PreviousEnd(run);
        if (from == DateTime.MinValue) from = run.StartedUtc;
        try
        {
            if (!File.Exists(EconomyLogPath())) return false;
            long income = 0, expense = 0;
            foreach (string line in File.ReadAllLines(EconomyLogPath()))
            {
                string[] field = line.Split('\t');
                DateTime time;
                int amount;
                // Lines without two fields or with an unparsable time or amount are skipped.
                if (field.Length < 2 || !DateTime.TryParse(field[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)
                    || !int.TryParse(field[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) continue;
                time = time.ToUniversalTime();
                if (time < from || time > run.EndedUtc) continue;
                float seconds = (float)(time - run.StartedUtc).TotalSeconds;
                // Both totals grow. For example, +50, -20, +30 give income points of 50 and 80 and
                // an expense point of 20.
                if (amount > 0) { income += amount; _income.Add(new Vector2(seconds, income)); }
                else { expense -= amount; _expense.Add(new Vector2(seconds, expense)); }
            }
        }
        catch (Exception ex) { Log.LogWarning("[graph] cannot read the economy log: " + ex.Message); }
        // After a read error, the points gathered before it still decide the result.
        return _income.Count + _expense.Count > 0;
    }

    internal void SetLogSide(bool expense)
    {
        // The next Update's DrawGraph sees the changed side and redraws.
        _expenseSide = expense;
    }

    /// <summary>Redraws the chosen curve into the graph pane when the run, the side or the pane changed.</summary>
    private void DrawGraph()
    {
        RectTransform area = LogView.GraphArea;
        if (area == null || _graphRun == null || (area == _drawnArea && _graphRun == _drawnRun && _expenseSide == _drawnSide)) return;
        _drawnArea = area;
        _drawnRun = _graphRun;
        _drawnSide = _expenseSide;
        // Children are destroyed from the last index so the loop is not affected by removals.
        for (int i = area.childCount - 1; i >= 0; i--) Destroy(area.GetChild(i).gameObject);

        List<Vector2> points = _expenseSide ? _expense : _income;
        float length = (float)(_graphRun.EndedUtc - _graphRun.StartedUtc).TotalSeconds;
        // The x axis starts at the earliest point when that precedes the run's start, else at
        // zero. Span and top are floored at 1 to avoid dividing by zero, and the last point is the
        // highest because totals only grow. With a 600 s run and a first point at -60, span is
        // 660, so a point at 270 s lands mid-width.
        float first = points.Count > 0 ? Mathf.Min(0f, points[0].x) : 0f;
        float span = Mathf.Max(1f, length - first);
        float top = points.Count > 0 ? Mathf.Max(1f, points[points.Count - 1].y) : 1f;
        Rect rect = area.rect;

        GameObject curve = new GameObject("Curve", typeof(RectTransform));
        curve.transform.SetParent(area, false);
        RectTransform curveRect = (RectTransform)curve.transform;
        curveRect.anchorMin = Vector2.zero;
        curveRect.anchorMax = Vector2.one;
        curveRect.offsetMin = Vector2.zero;
        curveRect.offsetMax = Vector2.zero;
        MapMesh mesh = curve.AddComponent<MapMesh>();
        mesh.raycastTarget = false;
        Color32 ink = _expenseSide ? LogView.LoseColor : LogView.WinColor;
        // Points from the top-left, y down: the total grows upwards over the run's seconds.
        Vector2 previous = new Vector2(0f, rect.height);
        foreach (Vector2 point in points)
        {
            Vector2 next = new Vector2((point.x - first) / span * rect.width, rect.height - point.y / top * rect.height);
            // A horizontal then a vertical segment draw a step curve: the total holds until the
            // next add.
            mesh.Line(previous, new Vector2(next.x, previous.y), 2f, ink);
            mesh.Line(new Vector2(next.x, previous.y), next, 2f, ink);
            previous = next;
        }
        // Extends the last total to the right edge, the run's end.
        mesh.Line(previous, new Vector2(rect.width, previous.y), 2f, ink);

        long total = points.Count > 0 ? (long)points[points.Count - 1].y : 0L;
        GraphLabel(area, "Total", (_expenseSide ? "-" : "+") + total.ToString("N0"), new Vector2(0f, 1f));
        // Minutes and seconds, for example 125 s gives "2:05". Minutes are not wrapped into hours.
        GraphLabel(area, "Length", ((int)length / 60) + ":" + ((int)length % 60).ToString("00"), new Vector2(1f, 0f));
    }

    /// <summary>
    /// Anchors and pivot share the corner so the 240×32 box sits inside that corner of the pane.
    /// Right-hand corners align bottom-right, and the rest align top-left.
    /// </summary>
    private static void GraphLabel(RectTransform area, string name, string value, Vector2 corner)
    {
        GameObject label = new GameObject(name, typeof(RectTransform));
        label.transform.SetParent(area, false);
        RectTransform rect = (RectTransform)label.transform;
        rect.anchorMin = corner;
        rect.anchorMax = corner;
        rect.pivot = corner;
        rect.sizeDelta = new Vector2(240f, 32f);
        TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
        text.text = value;
        text.fontSize = 20f;
        text.color = LogView.TextColor;
        text.alignment = corner.x > 0f ? TextAlignmentOptions.BottomRight : TextAlignmentOptions.TopLeft;
        text.raycastTarget = false;
    }

    /// <summary>
    /// A companion file of the run: "stem + suffix" beside the run file, else the file that its
    /// writer named by the run's start in UTC, within 300 s of it.
    /// </summary>
    internal static string FindRunFile(RunSummary run, string suffix)
    {
        if (run == null || string.IsNullOrEmpty(run.Path)) return null;
        string dir = Path.GetDirectoryName(run.Path);
        string name = Path.GetFileName(run.Path);
        // Only a ".run.json" ending is stripped, ignoring case. Any other name is used whole as
        // the stem.
        string stem = name.EndsWith(".run.json", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - ".run.json".Length) : name;
        string own = Path.Combine(dir, stem + suffix);
        if (File.Exists(own)) return own;
        if (!Directory.Exists(dir)) return null;
        string best = null;
        // A candidate must be strictly under 300 s from the run's start, and the nearest one wins.
        double bestGap = 300;
        foreach (string path in Directory.GetFiles(dir, "*" + suffix))
        {
            string file = Path.GetFileName(path);
            DateTime started;
            // The file name minus the suffix must be exactly "yyyyMMdd-HHmmss", and it is read as
            // UTC.
            if (!DateTime.TryParseExact(file.Substring(0, file.Length - suffix.Length), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out started)) continue;
            double gap = Math.Abs((run.StartedUtc - started).TotalSeconds);
            if (gap >= bestGap) continue;
            bestGap = gap;
            best = path;
        }
        return best;
    }

    /// <summary>The loaded plug-in of this GUID, or null.</summary>
    internal static BaseUnityPlugin FindPlugin(string guid)
    {
        PluginInfo info;
        // Looks the GUID up in BepInEx's chainloader and returns that plug-in's instance.
        return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null ? info.Instance : null;
    }

    /// <summary>The face of the game's own tax dialogue, kept once found; null while it is not loaded.</summary>
    internal Sprite TaxFace()
    {
        // Only a found sprite is cached. A miss is retried on each call until the face is loaded.
        if (_taxFace != null) return _taxFace;
        string name = LogView.TaxDialogueFaceName("Tax", 0);
        if (name == null) return null;
        // The loaded catalogs are tried first, then every loaded Sprite is scanned for the first
        // one with that name.
        _taxFace = LogView.FromLoadedCatalogs(name);
        if (_taxFace == null)
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && sprite.name == name) { _taxFace = sprite; break; }
        return _taxFace;
    }

}
