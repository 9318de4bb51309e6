/*
 * Gives each test its own temporary game folder and a fresh plug-in session. The constructor wipes
 * the static state the host and plug-in keep between tests (live objects, loaded plug-ins, Harmony
 * patches, LogView's private fields, the ledger, cached runs) and points BepInEx at the new
 * folder. A test then writes runs, logs or config into the folder, calls Start to load the plug-in
 * and run one frame, and ends with Dispose. Because this state is static, the assembly attribute
 * turns off parallel test runs.
 */
using System;
using System.IO;
using System.Reflection;
using Host;
using IxreNia;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LwfEconomy.Tests;

/// <summary>A game folder of its own for one test, and a fresh session of the plug-in in the host.</summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// A new folder under the system temp path, with the prefix lwf, for each Game.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("lwf").FullName;
    /// <summary>
    /// Where Run writes finished runs.
    /// </summary>
    public string GameRuns => Path.Combine(Folder, "Data", "RunHistory", "Completed");
    /// <summary>
    /// Under the BepInEx root set in the constructor; tests look here for the *.tax.txt copies.
    /// </summary>
    public string Copies => Path.Combine(Folder, "BepInEx", "LwfEconomy", "runs");

    public Game(string hotkey = null)
    {
        Directory.CreateDirectory(GameRuns);
        LogView.Close();
        // Destroys every object, inactive ones too, so nothing from an earlier test remains; in
        // the stub this also takes their components out of the live list.
        foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            UnityEngine.Object.DestroyImmediate(go);
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        // Removes every Harmony patch made under the plug-in's Guid, so Start patches again from
        // nothing.
        new HarmonyLib.Harmony(EconomyGraphPlugin.Guid).UnpatchAll(EconomyGraphPlugin.Guid);
        // What a new game session starts without.
        ForgetRuns();
        // Set with null stores the field type's default, so value-type fields among these get
        // false or 0 rather than null.
        foreach (string name in new[] { "_hidden", "_favorites", "_taxSlotsFor", "_sortColumn", "_sortAscending", "_listPage", "_tab", "_statTab" })
            Set(typeof(LogView), name, null);
        // Emptied through its own Clear method found by reflection, so the same collection object
        // is kept.
        Get(typeof(LogView), "_patronFilter").GetType().GetMethod("Clear").Invoke(Get(typeof(LogView), "_patronFilter"), null);
        MiviTor.Ledger.Reset();
        ((System.Collections.IList)Get(typeof(EconomyGraphPlugin), "PendingLog")).Clear();
        Set(typeof(MiviTor.LedgerFile), "_runStartUtc", DateTime.MinValue);
        Utility.Localization.LocalizedTextGetter.Texts.Clear();
        BaseSystem.Patrons.Faces.Clear();
        GameState.WinCondition.Targets.Clear();
        // Config and the plug-in's copies now land in the temporary folder.
        BepInEx.Paths.BepInExRootPath = Path.Combine(Folder, "BepInEx");
        if (hotkey != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            // Written in the constructor, ahead of any Start; a hotkey "F9" gives the text
            // "[Archive]\nHotkey = F9\n".
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", EconomyGraphPlugin.Guid + ".cfg"), "[Archive]\nHotkey = " + hotkey + "\n");
        }
    }

    /// <summary>What RunData holds only for a session: the summaries read and the index.</summary>
    public static void ForgetRuns()
    {
        // Clears both, so nothing read in an earlier test is served from them.
        Set(typeof(RunData), "_index", null);
        ((System.Collections.IDictionary)Get(typeof(RunData), "Cache")).Clear();
    }

    /// <summary>Calls one of LogView's own private rules.</summary>
    public static object Call(string method, params object[] args) =>
        typeof(LogView).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

    /// <summary>
    /// Static fields only, public or not; instance fields need their own lookup, as GraphTests does
    /// for _income.
    /// </summary>
    private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    public static object Get(Type type, string name) => Field(type, name).GetValue(null);
    public static void Set(Type type, string name, object value)
    {
        FieldInfo f = Field(type, name);
        // A null value for an int field, for example, is stored as 0.
        f.SetValue(null, value ?? (f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null));
    }

    /// <summary>Blank art with a name, as the game's missing art is.</summary>
    public static Sprite Art(string name, float size = 64f)
    {
        // No texture is given; only the size by size rect, 64 by default, and the name are kept.
        Sprite sprite = Sprite.Create(null, new Rect(0f, 0f, size, size), Vector2.zero, 100f);
        sprite.name = name;
        return sprite;
    }

    /// <summary>Loads the plug-in as the chainloader does and runs a first frame.</summary>
    public Game Start()
    {
        // The host starts on this folder with the plug-in's assembly, and one Frame follows so a
        // test begins after a first update.
        HostLoop.Start(Folder, typeof(EconomyGraphPlugin).Assembly);
        HostLoop.Frame();
        return this;
    }

    /// <summary>Writes a finished run into the game's folder.</summary>
    public string Run(string file, long sequence, DateTime startUtc, double minutes, string result = "Victory", string endReason = "DebtRepaid", string extra = "")
    {
        string path = Path.Combine(GameRuns, file);
        // The JSON is built by concatenation: endedAtUtc is startUtc plus minutes, and
        // elapsedGameplaySeconds is minutes * 60, so 30 minutes gives 1800. extra goes just before
        // the closing brace and must start with a comma, as LedgerTests' taxSlots does.
        File.WriteAllText(path, "{\"localSequenceNumber\":" + sequence + ",\"startedAtUtc\":\"" + startUtc.ToString("o") + "\",\"endedAtUtc\":\""
            + startUtc.AddMinutes(minutes).ToString("o") + "\",\"result\":\"" + result + "\",\"endReason\":\"" + endReason
            + "\",\"elapsedGameplaySeconds\":" + (minutes * 60) + ",\"gameModeId\":\"mikagemode\",\"difficultyId\":\"Expert\",\"patronIds\":[\"Amber\"]" + extra + "}");
        return path;
    }

    public void Dispose()
    {
        LogView.Close();
        // An IOException while deleting is swallowed and the folder is left behind.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
