/*
 * Checks how RunData.LoadAll copies run files into the archive, reuses a summary index, names
 * missions from a marker file, and how PreviousEnd finds the gap before a run. game.Run takes a
 * sequence, a start and a length in minutes, so 30 gives 1800 seconds. LoadAll returns runs by
 * descending sequence, so runs[0] is the newest. Game.ForgetRuns and clearing the private Cache
 * make the next LoadAll go back to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxreNia;
using Xunit;

namespace LwfEconomy.Tests;

public class RunDataTests
{
    private static readonly DateTime Noon = new DateTime(2026, 11, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void New_runs_are_copied_and_a_copy_is_never_overwritten()
    {
        using Game game = new Game();
        game.Start();
        game.Run("a.run.json", 1, Noon, 30);
        Assert.Single(RunData.LoadAll());

        // The game rewrote its file; the copy keeps what was first copied.
        game.Run("a.run.json", 1, Noon, 45);
        game.Run("b.run.json", 2, Noon.AddHours(1), 10);
        Game.ForgetRuns();
        List<RunSummary> runs = RunData.LoadAll();
        Assert.Equal(new long[] { 2, 1 }, runs.ConvertAll(r => r.Sequence));
        Assert.Equal(1800, runs[1].ElapsedSeconds);
        Assert.Equal(Path.Combine(game.Copies, "a.run.json"), runs[1].Path);
    }

    [Fact]
    public void The_summary_index_is_reused_until_a_copy_changes_size()
    {
        using Game game = new Game();
        game.Start();
        game.Run("a.run.json", 1, Noon, 30);
        RunData.LoadAll();
        string index = Path.Combine(game.Copies, "summaries.v1.json");
        // Changing Sequence in the index alone shows that LoadAll takes summaries from the index
        // and does not reread the copies.
        File.WriteAllText(index, File.ReadAllText(index).Replace("\"Sequence\":1", "\"Sequence\":7"));

        Game.ForgetRuns();
        Assert.Equal(7, RunData.LoadAll()[0].Sequence);

        // Appending a newline changes the copy's size, which invalidates its index entry, so the
        // summary is recomputed with Sequence 1 and written back.
        File.AppendAllText(Path.Combine(game.Copies, "a.run.json"), "\n");
        ((System.Collections.IDictionary)Game.Get(typeof(RunData), "Cache")).Clear(); // the index stays
        Assert.Equal(1, RunData.LoadAll()[0].Sequence);
        Assert.Contains("\"Sequence\":1", File.ReadAllText(index));
    }

    [Fact]
    public void A_mission_marker_names_the_nearest_run_within_300_seconds()
    {
        using Game game = new Game();
        game.Start();
        Directory.CreateDirectory(Path.Combine(game.Folder, "BepInEx", "LwfMissions"));
        // Near is 40 s after a's start and Far is 120 s; both are within 300 s, and the nearer one
        // wins. The malformed line is skipped, and Late is 301 s after b's start, one second too
        // far.
        File.WriteAllLines(Path.Combine(game.Folder, "BepInEx", "LwfMissions", "runs.tsv"), new[]
        {
            Noon.AddSeconds(120).ToString("o") + "\tFar\tFar away",
            Noon.AddSeconds(40).ToString("o") + "\tNear\tClose by",
            "garbage line",
            Noon.AddHours(2).AddSeconds(301).ToString("o") + "\tLate\tToo late",
        });
        game.Run("a.run.json", 1, Noon, 30);
        game.Run("b.run.json", 2, Noon.AddHours(2), 30);
        game.Run("c.run.json", 3, Noon.AddSeconds(10), 30, extra: ",\"specialMissionId\":\"Isle\"");

        List<RunSummary> runs = RunData.LoadAll();
        Assert.Equal(("Near", "Close by"), (runs[2].Mission, runs[2].CustomMissionName));
        Assert.Null(runs[1].Mission);
        // Run c also starts within 300 s of Near, but its specialMissionId takes precedence, and
        // it gets no custom name.
        Assert.Equal(("Isle", null), (runs[0].Mission, runs[0].CustomMissionName)); // a special mission keeps its own
    }

    [Fact]
    public void PreviousEnd_is_the_latest_end_of_an_earlier_run_before_the_start()
    {
        using Game game = new Game();
        game.Start();
        game.Run("a.run.json", 1, Noon, 30);
        game.Run("b.run.json", 2, Noon.AddHours(1), 20);
        // Run c starts at 1:10 past Noon; run b started at 1:00 and runs 20 minutes, so b ends
        // after c starts and is passed over, leaving a's end at Noon plus 30 minutes.
        game.Run("c.run.json", 3, Noon.AddHours(1).AddMinutes(10), 20); // overlaps b: b did not end before it
        List<RunSummary> runs = RunData.LoadAll();

        Assert.Equal(Noon.AddMinutes(30), RunData.PreviousEnd(runs[0]));
        Assert.Equal(Noon.AddMinutes(30), RunData.PreviousEnd(runs[1]));
        // The earliest run has nothing before it and gets DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, RunData.PreviousEnd(runs[2]));
    }
}
