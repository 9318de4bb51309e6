using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MiviTor;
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
        _hotkey = Hotkey.Parse(ArchiveKey.Value);

        LedgerHost.Log = Log;
        LedgerHost.TraceEnabled = () => TraceLedger.Value;
        LedgerHost.SaveEnabled = () => SaveLedger.Value;
        LedgerHost.RunStarting = LogView.CacheTaxFaces;

        Harmony harmony = new Harmony(Guid);
        TaxHooks.Init(harmony);
        harmony.PatchAll(typeof(EconomyGraphPlugin).Assembly);
        Log.LogInfo("[plugin] loaded, hotkey " + (_hotkey != null ? _hotkey.ToString() : "none"));
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (_hotkey != null && _hotkey.WasPressedThisFrame(keyboard))
        {
            if (LogView.IsOpen) LogView.Close();
            else LogView.Open();
        }
        else if (LogView.IsOpen && keyboard != null && keyboard[Key.Escape].wasPressedThisFrame)
        {
            LogView.OnEscape();
        }
    }

    private void OnApplicationQuit()
    {
        LedgerFile.SaveRun("game quit");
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
        string stem = name.EndsWith(".run.json", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - ".run.json".Length) : name;
        string own = Path.Combine(dir, stem + suffix);
        if (File.Exists(own)) return own;
        if (!Directory.Exists(dir)) return null;
        string best = null;
        double bestGap = 300;
        foreach (string path in Directory.GetFiles(dir, "*" + suffix))
        {
            string file = Path.GetFileName(path);
            DateTime started;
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
        return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null ? info.Instance : null;
    }

    /// <summary>The face of the game's own tax dialogue, kept once found; null while it is not loaded.</summary>
    internal Sprite TaxFace()
    {
        if (_taxFace != null) return _taxFace;
        string name = LogView.TaxDialogueFaceName("Tax", 0);
        if (name == null) return null;
        _taxFace = LogView.FromLoadedCatalogs(name);
        if (_taxFace == null)
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && sprite.name == name) { _taxFace = sprite; break; }
        return _taxFace;
    }

    internal bool LoadRunGraph(RunSummary run) => false;

    internal void SetLogSide(bool expense) { }
}
