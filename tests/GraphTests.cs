/*
 * Checks the income and expense graph of a run. The first test books money through a tax
 * controller while a run plays, lets the log be written, then opens the log view by host commands
 * and reads the labels in the graph area. The second writes economy.log by hand and checks the
 * points LoadRunGraph builds, read from the plug-in's private _income and _expense lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BaseSystem;
using Host;
using IxreNia;
using Tax;
using UnityEngine;
using Xunit;

namespace LwfEconomy.Tests;

public class GraphTests
{
    /// <summary>
    /// Joins with spaces the text of each direct child of the graph area that has a TMP_Text, e.g.
    /// "+750 3:00"; null when no graph area is shown.
    /// </summary>
    private static string GraphText()
    {
        RectTransform area = LogView.GraphArea;
        if (area == null) return null;
        return string.Join(" ", Enumerable.Range(0, area.childCount).Select(i => area.GetChild(i).GetComponent<TMPro.TMP_Text>()?.text).Where(t => t != null));
    }

    [Fact]
    public void A_played_runs_income_and_expense_curves_beside_its_statistics()
    {
        using Game game = new Game();
        game.Start();
        // The first chance set to 100 makes the buff-cash cut always apply.
        TaxEffectParameters.CUT_BUFF_CASH_CHANCE_PERCENTS[0] = 100;
        TaxRuntimeController controller = new GameObject("TaxRuntime").AddComponent<TaxRuntimeController>();
        controller.SetSlots("CutBuffCash");
        controller.StartRuntime();
        controller.ApplySlot(0);
        DateTime now = DateTime.UtcNow;
        var money = controller.Context.ResourceTagsRecorder;
        money.Add("Cash", 500, StatsCashReason.SALE);
        money.Add("Cash", 250, StatsCashReason.SALE);
        money.Add("Cash", -200, StatsCashReason.REPAYMENT);
        money.Add("Cash", 900, StatsCashReason.BUFF_TAG); // cancelled by the tax
        money.Add("Luxury", 70, StatsCashReason.SALE); // not the pay tag
        // Run a, sequence 2, began a minute ago and lasts 3 minutes, so the money just booked
        // falls inside it; run b, sequence 1, began a day ago.
        game.Run("a.run.json", 2, now.AddMinutes(-1), 3);
        game.Run("b.run.json", 1, now.AddDays(-1), 30);
        HostLoop.Do("wait:11"); // the log is written now and then

        HostLoop.Do("F10");
        HostLoop.Do("click:#2");
        HostLoop.Do("wait:0");
        // 500 + 250 in sales; the cancelled 900 and the Luxury 70 are left out, and 3:00 matches
        // run a's 3 minutes.
        Assert.Equal("+750 3:00", GraphText());
        HostLoop.Do("click:Expense");
        HostLoop.Do("wait:0");
        // The 200 repayment is the only expense.
        Assert.Equal("-200 3:00", GraphText());
        HostLoop.Do("click:StatsTabCraft");
        // The craft tab shows no graph.
        Assert.Null(LogView.GraphArea);
        HostLoop.Do("Escape");
        HostLoop.Do("click:#1");
        Assert.Null(LogView.GraphArea); // nothing was logged in its time
    }

    [Fact]
    public void The_window_runs_from_the_previous_end_and_sums_each_side()
    {
        using Game game = new Game();
        // Run a goes from 12:00 to 12:30 and run b from 13:00 to 13:30.
        DateTime noon = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);
        game.Run("a.run.json", 1, noon, 30);
        game.Run("b.run.json", 2, noon.AddHours(1), 30);
        Directory.CreateDirectory(Path.Combine(game.Folder, "BepInEx", "LwfEconomy"));
        File.WriteAllLines(Path.Combine(game.Folder, "BepInEx", "LwfEconomy", "economy.log"), new[]
        {
            noon.AddMinutes(29).ToString("o") + "\t1000",   // the run before
            noon.AddMinutes(45).ToString("o") + "\t-300",   // the gap between the runs
            noon.AddMinutes(61).ToString("o") + "\t40",
            "not a line",
            noon.AddMinutes(62).ToString("o") + "\t60",
            noon.AddMinutes(70).ToString("o") + "\t-5",
            noon.AddMinutes(95).ToString("o") + "\t7",      // after the end
        });
        game.Start();
        var runs = RunData.LoadAll();
        EconomyGraphPlugin plugin = EconomyGraphPlugin.Instance;
        // runs[0] is run b, so its window runs from a's end at 12:30 to 13:30: the 12:29 and 13:35
        // lines fall outside, and "not a line" is skipped.
        Assert.True(plugin.LoadRunGraph(runs[0]));
        var income = (System.Collections.Generic.List<Vector2>)typeof(EconomyGraphPlugin).GetField("_income", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
        var expense = (System.Collections.Generic.List<Vector2>)typeof(EconomyGraphPlugin).GetField("_expense", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
        // x is seconds from b's start and y a running sum: 13:01 gives (60, 40) and 13:02 gives
        // (120, 40 + 60).
        Assert.Equal(new[] { new Vector2(60f, 40f), new Vector2(120f, 100f) }, income);
        // Expenses are summed as positive values: 12:45 is 900 s before b's start, giving (-900,
        // 300), and 13:10 adds 5 at 600 s.
        Assert.Equal(new[] { new Vector2(-900f, 300f), new Vector2(600f, 305f) }, expense);
        Assert.True(plugin.LoadRunGraph(runs[1])); // the first run's window starts at its own start
        // Run a's window is 12:00 to 12:30, so only the 12:29 line counts: 29 minutes is 1740 s.
        Assert.Equal(new[] { new Vector2(1740f, 1000f) }, income);
    }
}
