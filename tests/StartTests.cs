/*
 * Checks plug-in startup and the hotkey. Awake must write the config defaults, register the
 * plug-in, connect LedgerHost's log, switches and run-start callback, and install exactly one
 * prefix and one postfix through Harmony. The hotkey opens and closes the archive, and Escape
 * steps back one level. Every malformed spec leaves the plug-in with no hotkey at all. A spec
 * given to new Game replaces the F10 default.
 */
using System;
using System.IO;
using HarmonyLib;
using Host;
using IxreNia;
using MiviTor;
using Tax;
using Xunit;

namespace LwfEconomy.Tests;

public class StartTests
{
    [Fact]
    public void Awake_binds_the_config_wires_the_ledger_and_applies_the_patches()
    {
        using Game game = new Game();
        game.Start();

        string config = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", EconomyGraphPlugin.Guid + ".cfg"));
        Assert.Contains("Hotkey = F10", config);
        Assert.Contains("PlaybackSpeed = 100", config);
        Assert.Same(EconomyGraphPlugin.Instance, EconomyGraphPlugin.FindPlugin(EconomyGraphPlugin.Guid));
        Assert.Same(EconomyGraphPlugin.Log, LedgerHost.Log);
        Assert.True(LedgerHost.SaveEnabled());
        Assert.False(LedgerHost.TraceEnabled());
        // Delegate equality compares target and method, so this holds only if CacheTaxFaces itself
        // was assigned.
        Assert.Equal((Action)LogView.CacheTaxFaces, LedgerHost.RunStarting);
        // Single fails if the patches were applied twice.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(TaxRuntimeController), "StartRuntime")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(TaxEffect), "Apply")).Postfixes);

        // A setting changed in the game is there at the next start.
        EconomyGraphPlugin.ShowGrid.Value = true;
        using Game again = new Game();
        // The new game gets the old config file before Start, so Awake reads the changed value and
        // does not write defaults.
        File.Copy(Path.Combine(game.Folder, "BepInEx", "config", EconomyGraphPlugin.Guid + ".cfg"), Path.Combine(Directory.CreateDirectory(Path.Combine(again.Folder, "BepInEx", "config")).FullName, EconomyGraphPlugin.Guid + ".cfg"));
        again.Start();
        Assert.True(EconomyGraphPlugin.ShowGrid.Value);
    }

    [Fact]
    public void The_hotkey_opens_and_closes_the_archive_and_Escape_steps_back()
    {
        using Game game = new Game("Shift+F8");
        game.Run("a.run.json", 1, new DateTime(2026, 11, 1, 10, 0, 0, DateTimeKind.Utc), 30);
        game.Start();

        // F8 without Shift does nothing, since the modifiers must match exactly.
        HostLoop.Do("F8");
        Assert.False(LogView.IsOpen); // the modifiers must match
        HostLoop.Do("Shift+F8");
        Assert.True(LogView.IsOpen);
        Assert.Contains("\"#1\"", HostLoop.Screen());
        HostLoop.Do("Shift+F8");
        Assert.False(LogView.IsOpen);

        HostLoop.Do("Shift+F8");
        HostLoop.Do("click:#1");
        Assert.Contains("\"BackToList\"", HostLoop.Screen());
        // The first Escape returns from the run page to the list; only the second closes the
        // archive.
        HostLoop.Do("Escape");
        Assert.True(LogView.IsOpen);
        Assert.DoesNotContain("\"BackToList\"", HostLoop.Screen());
        HostLoop.Do("Escape");
        Assert.False(LogView.IsOpen);
    }

    [Theory]
    [InlineData("Nope")]
    [InlineData("Shift+")]
    [InlineData("")]
    [InlineData("None")]
    [InlineData("999")]
    public void An_invalid_or_empty_hotkey_spec_gives_no_hotkey(string spec)
    {
        // Unknown names, a bare modifier, the empty string, None and a bare number all parse to
        // null.
        Assert.Null(Hotkey.Parse(spec));
        using Game game = new Game(spec);
        game.Start();
        // Not even the F10 default works, so a bad spec is not replaced by a fallback key.
        foreach (string key in new[] { "F10", "Shift+F8", "Escape" }) HostLoop.Do(key);
        Assert.False(LogView.IsOpen);
    }
}
