using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseSystem;
using GameState;
using Host;
using IxreNia;
using UnityEngine;
using Utility.Localization;
using Xunit;

namespace LwfEconomy.Tests;

public class ListTests
{
    private static readonly DateTime Day = new DateTime(2026, 10, 1, 8, 0, 0, DateTimeKind.Utc);

    // The run numbers of the rows shown, top first.
    private static List<int> Rows() =>
        Regex.Matches(HostLoop.Screen(), "\"#(\\d+)\"").Select(m => int.Parse(m.Groups[1].Value)).ToList();

    private static Game Archive(int runs)
    {
        Game game = new Game();
        string[] patrons = { "Amber", "Basil", "Cobalt", "Dahlia", "Ember" };
        for (int i = 1; i <= runs; i++)
        {
            string result = i % 3 == 0 ? "Defeat" : "Victory", reason = i % 3 == 0 ? (i % 2 == 0 ? "DefeatTimeUp" : "Abandon") : "DebtRepaid";
            game.Run("r" + i + ".run.json", i, Day.AddHours(i), 10 + i % 7, result, reason,
                ",\"difficultyId\":\"" + (i % 2 == 0 ? "Master" : "Apprentice") + "\",\"patronIds\":[\"" + patrons[i % 5] + "\",\"" + patrons[(i + 1) % 5] + "\"]");
        }
        foreach (Patron p in Enum.GetValues(typeof(Patron)))
            Patrons.Faces[p] = Game.Art("face-" + p);
        game.Start();
        HostLoop.Do("F10");
        return game;
    }

    [Fact]
    public void The_list_filters_sorts_pages_hides_stars_and_previews()
    {
        using Game game = Archive(120);
        Assert.Equal(Enumerable.Range(21, 100).Reverse(), Rows()); // newest first, 100 a page
        HostLoop.Do("click:Page");
        Assert.Contains("\"2/2\"", HostLoop.Screen());
        Assert.Equal(Enumerable.Range(1, 20).Reverse(), Rows());

        // A filter that shrinks the list below a page clamps the pager back to the first page.
        HostLoop.Do("click:DebtRepaid");
        Assert.DoesNotContain("\"2/2\"", HostLoop.Screen());
        Assert.All(Rows(), n => Assert.Equal(0, n % 3));
        HostLoop.Do("click:DebtRepaid");

        // A new head starts descending; clicking it again flips it; ties keep the higher # first.
        HostLoop.Do("click:Difficulty");
        List<int> rows = Rows();
        Assert.Equal(new[] { 120, 118, 116 }, rows.Take(3));
        HostLoop.Do("click:Difficulty v");
        Assert.Equal(new[] { 119, 117, 115 }, Rows().Take(3));
        HostLoop.Do("click:#");

        // Hiding and starring are kept in their files and survive a restart.
        HostLoop.Do("click:x@2");
        Assert.DoesNotContain(120, Rows());
        HostLoop.Do("click:Star");
        HostLoop.Do("click:StarToggle");
        Assert.Equal(new[] { 119 }, Rows());
        HostLoop.Do("hover:#119");
        Assert.Contains("face-Amber", HostLoop.Screen()); // the preview's patrons
        Assert.Equal("r120.run.json", File.ReadAllText(Path.Combine(game.Copies, "hidden.txt")).Trim());
        Assert.Equal("r119.run.json", File.ReadAllText(Path.Combine(game.Copies, "favorites.txt")).Trim());
        Assert.True(EconomyGraphPlugin.OnlyFavorites.Value);
        HostLoop.Do("click:Reset");
        Assert.False(EconomyGraphPlugin.OnlyFavorites.Value);
    }

    [Fact]
    public void Patron_marks_require_every_chosen_patron_and_stop_at_three()
    {
        using Game game = Archive(10);
        // The marks follow the game's patron order, not the order the runs name them in.
        string filter = HostLoop.Screen().Split('\n')[1];
        Assert.True(filter.IndexOf("face-Amber") < filter.IndexOf("face-Basil") && filter.IndexOf("face-Basil") < filter.IndexOf("face-Ember"));
        HostLoop.Do("click:face-Basil");
        Assert.Equal(new[] { 10, 6, 5, 1 }, Rows()); // runs with Basil
        HostLoop.Do("click:face-Cobalt");
        Assert.Equal(new[] { 6, 1 }, Rows());
        HostLoop.Do("click:face-Amber");
        Assert.Empty(Rows());
        // With three chosen, a fourth mark takes no click.
        Assert.Throws<InvalidOperationException>(() => HostLoop.Click("face-Dahlia"));
    }

    [Fact]
    public void A_missing_target_comes_from_a_like_run_or_the_games_table()
    {
        using Game game = new Game();
        WinCondition.Targets[Difficulty.Legend] = 9;
        LocalizedTextGetter.Texts["Difficulty.Master"] = "4. Master";
        game.Run("a.run.json", 1, Day, 10, extra: ",\"difficultyId\":\"Master\",\"repaymentMilestones\":[{\"targetRepaymentCountAfterCompletion\":6}]");
        game.Run("b.run.json", 2, Day.AddHours(1), 10, extra: ",\"difficultyId\":\"Master\"");
        game.Run("c.run.json", 3, Day.AddHours(2), 10, extra: ",\"difficultyId\":\"Legend\"");
        game.Run("d.run.json", 4, Day.AddHours(3), 10, extra: ",\"difficultyId\":\"Legend\",\"specialMissionId\":\"Isle\"");
        game.Start();
        HostLoop.Do("F10");
        string screen = HostLoop.Screen();
        Assert.Matches("\"#2\" .* \"Master\" .* \"0/6\"", screen); // the ordinal is dropped
        Assert.Matches("\"#3\" .* \"0/9\"", screen);
        Assert.Matches("\"#4\" .* \"0/-\"", screen); // a mission run does not ask the game's table
    }

    [Fact]
    public void The_measured_columns_share_what_the_fixed_ones_leave()
    {
        using Game game = new Game();
        game.Run("a.run.json", 1, Day, 10);
        game.Start();
        HostLoop.Do("F10");
        // "FactoryDevelop", "Expert" and "DebtRepaid" at 11 px a glyph, 28 of air each; the mode
        // column takes what is spare of the 1100 - 542 the row leaves.
        Assert.Equal((272f, 148f, 138f), (LogView._modeWidth, LogView._difficultyWidth, LogView._resultWidth));

        LocalizedTextGetter.Texts["Message.FactoryDevelop"] = new string('M', 60);
        HostLoop.Do("F10");
        HostLoop.Do("F10");
        LocalizedTextGetter.Texts.Remove("Message.FactoryDevelop");
        float sum = LogView._modeWidth + LogView._difficultyWidth + LogView._resultWidth;
        Assert.InRange(sum, 555f, 558f); // scaled down together to fit
        Assert.True(LogView._difficultyWidth < 148f);
    }
}
