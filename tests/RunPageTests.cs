/*
 * Drives a single run's page: statistics cards and tables with their switches, copying the seed
 * and going back, and pact history whose text is recast into the current language and drawn with
 * art from the EyeDrops plug-in. Page builds the run from extra JSON, opens the archive, and lets
 * a callback place companion files before the run is opened. The Game it returns is disposed by
 * the caller. The last tests call LogView.Recast and the formatting helpers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BaseSystem;
using BepInEx;
using BepInEx.Configuration;
using Fams;
using Host;
using IxreNia;
using Items;
using Pact;
using Pact.MasterData;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Utility.Localization;
using Xunit;

namespace LwfEconomy.Tests;

public class RunPageTests
{
    private static readonly DateTime Start = new DateTime(2026, 11, 2, 18, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The order matters: companions runs after F10 and before the click, so its files are in
    /// Copies when the page first reads them.
    /// </summary>
    private static Game Page(string extra, Action<Game> companions = null)
    {
        Game game = new Game();
        game.Run("run-1.run.json", 1, Start, 40, extra: extra);
        game.Start();
        HostLoop.Do("F10");
        companions?.Invoke(game);
        HostLoop.Do("click:#1");
        return game;
    }

    [Fact]
    public void Statistics_shows_cards_tables_and_crafts_with_their_switches()
    {
        using Game game = Page(",\"statsSnapshot\":{\"cashFlows\":[{\"kind\":\"IncomeSale\",\"sourceId\":\"Iron\",\"totalAmount\":4800},"
            + "{\"kind\":\"IncomeSale\",\"sourceId\":\"Gold\",\"totalAmount\":12500},{\"kind\":\"ExpenseLand\",\"sourceId\":\"Cash\",\"totalAmount\":900}],"
            + "\"resources\":[{\"tagId\":\"Luxury\",\"addedTotal\":900,\"consumedTotal\":300,\"stockAtEnd\":600}],"
            + "\"items\":[{\"itemId\":\"Iron\",\"producedTotal\":820,\"deliveredTotal\":600,\"consumedTotal\":200}],"
            + "\"craftConfiguration\":[{\"recipeId\":\"IronBar\",\"crafterKind\":\"Smith\",\"activeCrafterCount\":3}]}",
            g => File.WriteAllText(Path.Combine(g.Copies, "run-1.recipes.json"),
                "[{\"kind\":\"Smith\",\"id\":\"IronBar\",\"result\":{\"id\":\"Iron\",\"count\":2},\"ingredients\":[{\"id\":\"Ore\",\"count\":3}],\"time\":4,\"made\":820}]"));
        string screen = HostLoop.Screen();
        // Cards sort by amount, largest first; 12,500 is shortened to 12.5K, while 4,800 is under
        // the shortening threshold.
        Assert.True(screen.IndexOf("\"12.5K\"") < screen.IndexOf("\"4,800\"")); // the larger card first
        // The 900 expense card is hidden until the Expense tab is chosen.
        Assert.DoesNotContain("\"900\"", screen);
        // The label reading 1,234 is the full-numbers switch, and clicking it also sets the saved
        // ShowFullNumbers setting.
        HostLoop.Do("click:1,234");
        Assert.Contains("\"12,500\"", HostLoop.Screen());
        Assert.True(EconomyGraphPlugin.ShowFullNumbers.Value);
        HostLoop.Do("click:Expense");
        Assert.Contains("\"900\"", HostLoop.Screen());
        HostLoop.Do("click:Resources");
        Assert.Contains("Row: \"Luxury\" \"900\" \"300\" \"600\"", HostLoop.Screen());
        HostLoop.Do("click:StatsColumnItem");
        Assert.Contains("Row: \"Iron\" \"820\" \"600\" \"200\"", HostLoop.Screen());
        HostLoop.Do("click:StatsTabCraft");
        // The craft row joins the run's craftConfiguration (3 crafters) with the recipes file
        // (Iron x2, 4 s, 820 made).
        Assert.Contains("Row: \"3\" \"Iron\" \"x2\" \"4\" \"820\"", HostLoop.Screen());
        HostLoop.Do("click:/s");
        // With the rate switch on, 2 per craft over 4 s gives 0.5.
        Assert.Contains("\"0.5\"", HostLoop.Screen());
        Assert.True(EconomyGraphPlugin.ShowCraftRate.Value);
    }

    [Fact]
    public void The_seed_copies_on_click_and_the_back_label_returns_to_the_list()
    {
        using Game game = Page(",\"customSeed\":\"SEED-42\"");
        HostLoop.Do("click:SEED-42");
        Assert.Equal("SEED-42", GUIUtility.systemCopyBuffer);
        Assert.Contains("\"MapSeedCopyCompleted\"", HostLoop.Screen());
        HostLoop.Do("click:BackToList");
        Assert.Contains("\"#1\"", HostLoop.Screen());
        Assert.DoesNotContain("BackToList", HostLoop.Screen());
    }

    [Fact]
    public void Pact_history_shows_cards_recasts_their_text_and_asks_Eye_Drops_to_redraw()
    {
        // The catalogs, locale and plug-in registry set below are static, so finally resets them
        // to keep other tests unaffected.
        try
        {
            using Game game = Page(",\"pactHistory\":[{\"pactId\":\"SponsorFamLotteryPact\",\"acquisitionOrder\":0,\"acquiredAtElapsedGameplaySeconds\":320,\"acquiredAfterRepaymentCount\":2}],"
                + "\"pactAcquisitionContexts\":[{\"acquisitionOrder\":0,\"sourceType\":\"Shop\"}]",
                g =>
                {
                    // The display snapshot carries the current text with 5, the localized template
                    // uses <n> and <t>, and the run's pacts file records 7.
                    LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier("en") };
                    PactDisplayService.Catalog["SponsorFamLotteryPact"] = new PactDisplaySnapshot { NameText = "Lottery", DescriptionText = "Win 5 fams in 30 s", Patron = Patron.Amber };
                    LocalizedTextGetter.Texts["Pact.SponsorFamLotteryPactD"] = "Win <n> fams in <t> s";
                    PactMaster.Properties["SponsorFamLotteryPact"] = new PactPropertyDefinition { NameKey = "LotteryName", SpriteAddress = "Ticket" };
                    LocalizedTextGetter.Texts["Pact.LotteryName"] = "Lottery";
                    ItemParamGetter.Names["Ticket"] = "Ticket";
                    ItemParamGetter.Sprites["Ticket"] = Game.Art("ticket-art");
                    // Patron Amber maps to the Smith fam type and a face, which together with the
                    // ticket art make the markers checked below.
                    Patrons.FAM[Patron.Amber] = EditIfFamAdd.FamType.Smith;
                    Patrons.Faces[Patron.Amber] = Game.Art("face-Amber");
                    EyeDrops.Install(true);
                    File.WriteAllText(Path.Combine(g.Copies, "run-1.pacts.json"), "[{\"id\":\"SponsorFamLotteryPact\",\"description\":\"Win 7 fams in 30 s\"}]");
                });
            HostLoop.Do("click:PactHistory");
            string screen = HostLoop.Screen();
            Assert.Contains("\"Lottery\"", screen);
            Assert.Contains("<coin:ticket-art:Smith>", screen);
            Assert.Contains("<face-Amber>", screen);
            // Acquired at 320 s shows as 5:20, and the source comes from
            // acquiredAfterRepaymentCount.
            Assert.Contains("\"Repayment 2\" \"5:20\"", screen);
            // Catalog text was added and the file rewritten, with the run's own value kept aside.
            string saved = File.ReadAllText(Path.Combine(game.Copies, "run-1.pacts.json"));
            Assert.Contains("\"lang\":\"en\"", saved);
            // Only n is saved: the run says 7 where the catalog says 5, while t is 30 in both.
            Assert.Contains("\"vars\":{\"n\":\"7\"}", saved);

            HostLoop.Do("click:Effects");
            Assert.Contains("\"Win 7 fams in 30 s\"", HostLoop.Screen());
            // In another language the text is the catalog's, with the run's values put back.
            PactDisplayService.Catalog["SponsorFamLotteryPact"].DescriptionText = "Gagnez 5 fams en 30 s";
            LocalizedTextGetter.Texts["Pact.SponsorFamLotteryPactD"] = "Gagnez <n> fams en <t> s";
            LocalizationSettings.SelectedLocale = new Locale { Identifier = new LocaleIdentifier("fr") };
            HostLoop.Do("click:Statistics");
            HostLoop.Do("click:PactHistory");
            // The French catalog still says 5; Recast puts the run's 7 back into it.
            Assert.Contains("\"Gagnez 7 fams en 30 s\"", HostLoop.Screen());
        }
        finally
        {
            EyeDrops.Install(false);
            PactDisplayService.Catalog.Clear();
            PactMaster.Properties.Clear();
            LocalizationSettings.SelectedLocale = null;
        }
    }

    [Fact]
    public void Recast_moves_the_recorded_values_onto_the_new_text()
    {
        // Recast compares the recorded text with the same template's other text, finds the tokens
        // that differ, and writes the recorded tokens into the third text. Here 4 differs from 3,
        // so the 3 in "5 ... 3" becomes 4.
        Assert.Equal("5 ... 4", LogView.Recast("Lose 4 of 5", "Lose 3 of 5", "5 ... 3"));
        Assert.Equal("B 9", LogView.Recast("A 9\nx", "A 1\nx", "B 1\ny").Split('\n')[0]);
        Assert.Equal("new", LogView.Recast("old", "old", "new")); // nothing run-specific
        Assert.Equal("one\ntwo", LogView.Recast("a", "b\nc", "one\ntwo")); // lines that do not pair up
        // The dash matches in both texts, so only 2 against 1 carries over.
        Assert.Equal("Take - then 2", LogView.Recast("Lose - of 2", "Lose - of 1", "Take - then 1"));
    }

    [Fact]
    public void Short_Compact_Clock_and_PactSource_format_as_the_page_shows()
    {
        using Game game = new Game();
        game.Start();
        // Short trims to one decimal with a K or M suffix; 9,999 stays whole.
        Assert.Equal("-12.3K", Game.Call("Short", -12345L));
        Assert.Equal("2.5M", Game.Call("Short", 2500000L));
        Assert.Equal("9,999", Game.Call("Short", 9999L));
        EconomyGraphPlugin.ShowFullNumbers.Value = true;
        Assert.Equal("12,345", Game.Call("Short", 12345L));
        // With the full-numbers switch on, Compact still shortens 1.5M but keeps -20,000 whole.
        Assert.Equal("1.5M", Game.Call("Compact", 1500000L));
        Assert.Equal("-20,000", Game.Call("Compact", -20000L));
        // 3725.9 s drops its fraction, and 3725 = 62 × 60 + 5; minutes do not roll into hours.
        Assert.Equal("62:05", Game.Call("Clock", 3725.9));
        var pact = Newtonsoft.Json.Linq.JObject.Parse("{\"acquiredAfterRepaymentCount\":3}");
        // With no acquisition context the source is the repayment count; a TradeReward context
        // gives the TradePact label instead.
        Assert.Equal("Repayment 3", Game.Call("PactSource", pact, null));
        Assert.Equal("TradePact", Game.Call("PactSource", pact, Newtonsoft.Json.Linq.JObject.Parse("{\"sourceType\":\"TradeReward\"}")));
    }
}

/// <summary>Another mod, as the archive meets it: a loaded plug-in with its switches and redraw makers.</summary>
[BepInPlugin("valrotra.lwfeyedrops", "Eye Drops", "1.0")]
public sealed class EyeDrops : BaseUnityPlugin
{
    /// <summary>
    /// Three switches bound on the plug-in's own config when Install(true) runs.
    /// </summary>
    public static ConfigEntry<bool> Enabled, CoinToss, FakeEmployeeId;

    /// <summary>
    /// Install(true) adds the component to a new GameObject, binds the switches and registers the
    /// instance under the plug-in's GUID; Install(false) removes only that registry entry.
    /// </summary>
    public static void Install(bool on)
    {
        if (!on) { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("valrotra.lwfeyedrops"); return; }
        GameObject go = new GameObject("EyeDrops");
        EyeDrops plugin = go.AddComponent<EyeDrops>();
        Enabled = plugin.Config.Bind("A", "Enabled", true, "");
        CoinToss = plugin.Config.Bind("A", "CoinToss", true, "");
        FakeEmployeeId = plugin.Config.Bind("A", "FakeEmployeeId", false, "");
        BepInEx.Bootstrap.Chainloader.PluginInfos["valrotra.lwfeyedrops"] = new PluginInfo { Instance = plugin };
    }
}
