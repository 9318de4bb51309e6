/*
 * Checks that tax effects book what they take into the Ledger, and that the ledger is saved and
 * shown. Controller puts a TaxRuntimeController on a new object with the named effects in slot
 * order and starts it; each test then applies slots with ApplySlot, drives the game's hooks
 * (sales, deliveries, crafts, harvests, repayments) and reads entries by effect and slot through
 * Ledger.Get. Always raises every chance in a table to 100 so effects that roll never miss. Saving
 * is checked through the *.tax.txt files in Game.Copies and through the host's screen text.
 */
using System;
using System.IO;
using System.Linq;
using BaseSystem;
using Buff.Debuffs;
using Fams;
using Harvestable;
using Harvestable.HarvestableManagerHelper;
using Host;
using IxreNia;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass.FamObjects;
using MiviTor;
using Tax;
using UnityEngine;
using Xunit;

namespace LwfEconomy.Tests;

public class LedgerTests
{
    /// <summary>
    /// The first name goes to slot 0, the next to slot 1 and so on; ApplySlot(i) later turns slot i
    /// on.
    /// </summary>
    private static TaxRuntimeController Controller(params string[] slots)
    {
        TaxRuntimeController controller = new GameObject("TaxRuntime").AddComponent<TaxRuntimeController>();
        controller.SetSlots(slots);
        controller.StartRuntime();
        return controller;
    }

    /// <summary>
    /// Changes the static table in place; Game's reset does not touch it.
    /// </summary>
    private static void Always(int[] chance) { for (int i = 0; i < chance.Length; i++) chance[i] = 100; }

    [Fact]
    public void A_played_run_is_saved_at_the_next_start_and_shown_on_its_tax_tab()
    {
        using Game game = new Game();
        game.Start();
        Always(TaxEffectParameters.CUT_BUFF_CASH_CHANCE_PERCENTS);
        TaxRuntimeController controller = Controller("CutBuffCash", "BlockTopSales", "ReduceItemCraftResult");
        DateTime started = DateTime.UtcNow;
        TaxEffectContext run = controller.Context;
        Recipe ironBar = new Recipe { RequireTime = 2f, Result = new ItemCount { ItemID = "Iron", Count = 3 } };
        run.Recipes.Add(ironBar);
        // Each Gold carries 30 Cash in its first tag.
        ItemDB.Items["Gold"] = new Item { tag1Runtime = "Cash", tag1CountRuntime = 30 };

        controller.ApplySlot(0);
        // False: slot 0 cancels the 500 buff cash, later shown as -500 on the tab.
        Assert.False(run.ResourceTagsRecorder.Add("Cash", 500, StatsCashReason.BUFF_TAG));
        controller.ApplySlot(1);
        run.SaleRestriction.TopSales.Add("Gold");
        // Gold is a top sale, so both units are blocked: 2 x 30 = 60 Cash lost.
        new DeliveryDepositor().Deposit(new ItemCount { ItemID = "Gold", Count = 2 });
        controller.ApplySlot(2);
        CrafterFamObjectBase smith = new CrafterFamObjectBase { FamType = EditIfFamAdd.FamType.Smith, OnGoingRecipe = ironBar, Progress = 5f };
        // Progress 5 passes RequireTime 2, so the craft runs, with its result cut by slot 2.
        Assert.True(smith.TryExecuteCraft());
        // No Cash arrived: the buff was cancelled and the sale blocked.
        Assert.Equal(0, run.ResourceTagsRecorder.GetCount("Cash"));

        // Activation times of 60, 600 and 900 seconds for the three slots.
        game.Run("run-1.run.json", 1, started, 30, extra: ",\"taxSlots\":[{\"slotIndex\":0,\"effectId\":\"CutBuffCash\",\"activatedAtElapsedGameplaySeconds\":60},"
            + "{\"slotIndex\":1,\"effectId\":\"BlockTopSales\",\"activatedAtElapsedGameplaySeconds\":600},{\"slotIndex\":2,\"effectId\":\"ReduceItemCraftResult\",\"activatedAtElapsedGameplaySeconds\":900}]");
        // Starting the runtime again is what saves the played run, as exactly one copy.
        controller.StartRuntime();
        Assert.Single(Directory.GetFiles(game.Copies, "*.tax.txt"));

        HostLoop.Do("F10");
        HostLoop.Do("click:#1");
        HostLoop.Do("click:TaxHeader");
        string screen = HostLoop.Screen();
        Assert.Contains("\"TaxSection0\" \"CutBuffCash\" \"-500\"", screen);
        Assert.Contains("\"TaxSection1\" \"BlockTopSales\" \"x1\" \"-60\"", screen);
        Assert.Contains("\"x2\" \"Gold\" \"-60\"", screen); // two sold, 30 Cash each
        Assert.Contains("\"x2\" \"Iron\"", screen); // a result of 3 cut to 1 in slot 2
    }

    [Fact]
    public void The_last_run_is_saved_when_the_game_quits()
    {
        using Game game = new Game();
        game.Start();
        TaxRuntimeController controller = Controller("HarvestRockPenalty");
        controller.ApplySlot(0);
        HarvestableParameters rock = new HarvestableParameters { Type = HarvestableType.Rock, Toughness = 3 };
        TakenDamageCalculator hits = new TakenDamageCalculator(new HarvestablePropertyKeeper(rock)) { Damage = 10 };
        Assert.Equal(2, hits.CheckProduceTimes()); // toughness 3 raised to 5
        HostLoop.Quit();
        string saved = File.ReadAllText(Directory.GetFiles(game.Copies, "*.tax.txt").Single());
        // Tab-separated lines: the pay tag, the effect order, then one entry for slot 0.
        Assert.Equal("pay\tCash\norder\tHarvestRockPenalty\nentry\t0\tHarvestRockPenalty\t0\t0\t-1\t4\t0\t\n", saved);

        // Nothing is saved with the switch off, or from a ledger that only holds the dummy.
        File.Delete(Directory.GetFiles(game.Copies, "*.tax.txt").Single());
        // With the switch off, this quit saves nothing; it is turned back on before the next quit.
        EconomyGraphPlugin.SaveLedger.Value = false;
        HostLoop.Quit();
        EconomyGraphPlugin.SaveLedger.Value = true;
        // FillDummy leaves only the dummy, which a quit does not save.
        Ledger.FillDummy(0);
        HostLoop.Quit();
        Assert.Empty(Directory.GetFiles(game.Copies, "*.tax.txt"));
    }

    [Fact]
    public void Each_hook_books_under_its_effect_slot_and_key()
    {
        using Game game = new Game();
        game.Start();
        Always(TaxEffectParameters.NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS);
        Always(TaxEffectParameters.CUT_BUFF_RESOURCE_CHANCE_PERCENTS);
        Patrons.TAG[Patron.Basil] = "Grocery";
        TaxPatronResourceCutService.TargetPatron = Patron.Basil;
        TaxRuntimeController controller = Controller("LowPriceCashCut", "NoTagRandomPatron", "CutBuffResource");
        // Starting from the dummy means the first real entry has to drop it.
        Ledger.FillDummy(1);
        controller.ApplySlot(1);
        Assert.False(Ledger.IsDummy); // the first real entry drops the invented shift
        controller.ApplySlot(0);
        controller.ApplySlot(2);
        Assert.Equal(new[] { 0, 1, 2 }, Ledger.Entries.Select(e => e.Slot)); // kept in slot order

        TaxEffectContext run = controller.Context;
        run.ResourceTagsRecorder.Add("Grocery", 40, StatsCashReason.BUFF_TAG); // the patron cut takes it first
        run.ResourceTagsRecorder.Add("Magic", 25, StatsCashReason.BUFF_TAG);
        run.ResourceTagsRecorder.Add("Magic", 25, StatsCashReason.SALE); // not a buff: kept
        ItemDB.Items["Lye"] = new Item { tag1Runtime = "Cash", tag1CountRuntime = 4 };
        DeliveryDepositor shop = new DeliveryDepositor();
        shop.Prices["Lye"] = 4;
        // Three Lye, each carrying 4 Cash: 3 x 4 = 12 Cash booked under LowPriceCashCut.
        shop.Deposit(new ItemCount { ItemID = "Lye", Count = 3 });

        TaxEntry patron = Ledger.Get("NoTagRandomPatron", 1);
        // The patron cut takes the 40 Grocery and records Basil as the patron.
        Assert.Equal(40, patron.LostResources["Grocery"]);
        Assert.Equal((int)Patron.Basil, patron.PatronID);
        Assert.Equal(25, Ledger.Get("CutBuffResource", 2).LostResources["Magic"]);
        // Grocery was already taken, so CutBuffResource books only Magic.
        Assert.False(Ledger.Get("CutBuffResource", 2).LostResources.ContainsKey("Grocery"));
        ItemLoss lye = Ledger.Get("LowPriceCashCut", 0).Items["Lye"];
        Assert.Equal((3, 12), (lye.Count, lye.Resources["Cash"]));
        // The 25 Magic from the buff was cut; the 25 from the sale was kept.
        Assert.Equal(25, run.ResourceTagsRecorder.GetCount("Magic"));
        // Slot 2 plus slot 1.
        Assert.Equal(3, TaxHooks.SlotOf("CutBuffResource") + TaxHooks.SlotOf("NoTagRandomPatron"));
        Assert.True(TaxHooks.IsActive("LowPriceCashCut"));
        Assert.False(TaxHooks.IsActive("SlowConveyor"));
    }

    [Fact]
    public void A_slowed_craft_carries_its_fractions_and_the_repayment_spreads_over_the_penalties()
    {
        using Game game = new Game();
        game.Start();
        TaxRuntimeController controller = Controller("LongerCraft", "FamCountPenalty", "LandCountPenalty");
        TaxEffectContext run = controller.Context;
        // One fam and one land, so each penalty has a count of 1.
        run.FamCount = 1;
        run.LandCount = 1;
        controller.ApplySlot(0);
        controller.ApplySlot(1);
        controller.ApplySlot(2);
        // 1.25 times as long: a quarter of the 2 units is lost each craft, whole units booked.
        Recipe slow = new Recipe { RequireTime = 20f, Result = new ItemCount { ItemID = "Iron", Count = 2 } };
        CrafterFamObjectBase smith = new CrafterFamObjectBase { OnGoingRecipe = slow };
        int[] booked = new int[4];
        for (int i = 0; i < 4; i++)
        {
            smith.Progress = 25f;
            Assert.True(smith.TryExecuteCraft());
            // 0 while no Iron entry exists yet.
            booked[i] = Ledger.Get("LongerCraft", 0).Items.TryGetValue("Iron", out ItemLoss iron) ? iron.Count : 0;
        }
        // A quarter of 2 is 0.5 lost per craft: running totals of 0.5, 1, 1.5 and 2 book whole
        // units 0, 1, 1, 2.
        Assert.Equal(new[] { 0, 1, 1, 2 }, booked);

        Assert.Equal((160, 1200), (Ledger.Get("FamCountPenalty", 1).Points, Ledger.Get("LandCountPenalty", 2).Points));
        // The 1000 Cash repayment is shared out in slot order: slot 1 takes its full 160, and slot
        // 2 the remaining 840 of its 1200.
        new DebuffRelicRepaymentLoseCash(new TagCount { TagID = "Cash", Count = -1000 }).Execute();
        Assert.Equal(160, Ledger.Get("FamCountPenalty", 1).LostResources["Cash"]);
        Assert.Equal(840, Ledger.Get("LandCountPenalty", 2).LostResources["Cash"]);
    }
}
