/*
 * Drives the archive's map replay and tax tab against the test host, one fresh Game per test that
 * is disposed when the test ends. MapFile writes .map.gz snapshots in each format layout, and
 * LoadMap reaches the nonpublic static LogView.LoadMap by reflection. HostLoop sends keys, clicks
 * and waits and returns the rendered screen text for the asserts. Map and tax files go into
 * game.Copies after F10 and before the run is clicked, so they exist when the run page opens.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using IxreNia;
using UnityEngine;
using Xunit;

namespace LwfEconomy.Tests;

public class MapAndTaxTests
{
    private static readonly DateTime Start = new DateTime(2026, 11, 2, 18, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Both are properties, so every shot gets fresh objects; Portal's Id matches the objectId in
    /// the run JSON below, and its one demand is Gold at 12 toward a goal of 40.
    /// </summary>
    private static MapFile.Obj Smith => new MapFile.Obj { Fam = 2, Name = "Smith", X = 5, Y = 5 };
    private static MapFile.Obj Portal => new MapFile.Obj { Kind = "QuestPortalObject", Name = "Portal", Id = "Dungeon-Ruby", X = 8, Y = 3, Demands = new[] { ("Gold", 12, 40) } };

    /// <summary>
    /// LoadMap is private and static, so it is invoked with a null target; the result is cast to
    /// IList only to count the shots it kept.
    /// </summary>
    private static IList LoadMap(string path) =>
        (IList)typeof(LogView).GetMethod("LoadMap", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { path });

    [Fact]
    public void Every_format_version_loads_and_a_bad_file_gives_no_shots()
    {
        using Game game = new Game();
        game.Start();
        string path = Path.Combine(game.Folder, "m.map.gz");
        // Every layout from 1 to 8 must read the same three shots: 60 and 60.5 are 0.5 s apart and
        // merge, and 300 stays, which gives 2.
        for (int version = 1; version <= 8; version++)
        {
            MapFile.Write(path, version, (60f, 0, new[] { Smith, Portal }), (60.5f, 0, new[] { Smith }), (300f, 1, new[] { Smith }));
            Assert.Equal(2, LoadMap(path).Count); // shots under a second apart collapse into the later
        }
        // A version past 8 is refused outright: no shot is read, not even the first.
        MapFile.Write(path, 9, (60f, 0, new[] { Smith }));
        Assert.Empty(LoadMap(path));
        MapFile.Write(path, 8, (60f, 0, new[] { Smith }), (300f, 1, new[] { Smith }));
        byte[] whole = File.ReadAllBytes(path);
        // Re-compresses the payload minus its last three bytes, so the gzip wrapper stays valid
        // and only the second shot's body runs short; the first shot is whole, which is what makes
        // the empty result meaningful.
        using (var cut = new MemoryStream())
        {
            // The GZipStream must be disposed to write its footer before cut.ToArray, and
            // leaveOpen keeps cut usable after that.
            using (var gz = new System.IO.Compression.GZipStream(cut, System.IO.Compression.CompressionMode.Compress, true))
            {
                byte[] raw = Unzip(whole);
                gz.Write(raw, 0, raw.Length - 3);
            }
            File.WriteAllBytes(path, cut.ToArray());
        }
        Assert.Empty(LoadMap(path)); // a part-way failure keeps none
    }

    private static byte[] Unzip(byte[] zipped)
    {
        using var gz = new System.IO.Compression.GZipStream(new MemoryStream(zipped), System.IO.Compression.CompressionMode.Decompress);
        using var raw = new MemoryStream();
        gz.CopyTo(raw);
        return raw.ToArray();
    }

    [Fact]
    public void Check_factory_steps_plays_seeks_and_shows_what_is_hovered()
    {
        using Game game = new Game();
        // The run records a goalCount of 10 for Dungeon-Ruby; the hover compares that base with
        // the goal of 40 stored in the map.
        game.Run("run-1.run.json", 1, Start, 40, extra: ",\"uniqueObjectInstances\":[{\"objectId\":\"Dungeon-Ruby\",\"demands\":[{\"goalCount\":10}]}]");
        game.Start();
        HostLoop.Do("F10");
        // Shots at 60, 600 and 2400 s with 0, 1 and 2 repayments show as 1:00, 10:00 and 40:00,
        // each over the last shot's 40:00.
        MapFile.Write(Path.Combine(game.Copies, "run-1.map.gz"), 8, (60f, 0, new[] { Smith }), (600f, 1, new[] { Smith }), (2400f, 2, new[] { Smith, Portal }));
        HostLoop.Do("click:#1");
        HostLoop.Do("click:CheckFactory");
        Assert.Contains("\"Repayment 2\" \"40:00 / 40:00\"", HostLoop.Screen()); // opens at the newest shot
        // From the newest shot, Skip lands on the shot labelled Repayment 1, and LeftArrow then
        // steps one shot back to 1:00.
        HostLoop.Do("click:Skip");
        Assert.Contains("\"Repayment 1\" \"10:00 / 40:00\"", HostLoop.Screen());
        HostLoop.Do("LeftArrow");
        Assert.Contains("\"1:00 / 40:00\"", HostLoop.Screen());
        HostLoop.Do("click:SpeedStep@2");
        Assert.Equal(200, EconomyGraphPlugin.PlaybackSpeed.Value);
        HostLoop.Do("click:Play");
        for (int i = 0; i < 5; i++) HostLoop.Do("wait:1");
        Assert.Contains("\"40:00 / 40:00\"", HostLoop.Screen()); // played to the end
        HostLoop.Do("click:Rewind");
        Assert.Contains("\"1:00 / 40:00\"", HostLoop.Screen());
        // The seek bar spans the first shot to the last; a step waits the real gap at the chosen
        // speed, within 0.2 and 0.7 s scaled by it.
        Assert.Equal(0.5f, (float)Game.Call("SeekPosition", 1230f), 3);
        // At speed 200 every gap here is hundreds of seconds, far past the top of the range, so
        // the wait is 0.7 / 2 = 0.35.
        Assert.Equal(0.35f, (float)Game.Call("PlayWait"), 3);
        HostLoop.Do("click:Grid");
        Assert.True(EconomyGraphPlugin.ShowGrid.Value);

        // Two steps forward from 1:00 reach the 40:00 shot, the only one that holds the portal.
        HostLoop.Do("RightArrow");
        HostLoop.Do("RightArrow");
        MapHover hover = UnityEngine.Object.FindObjectsByType<MapHover>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
        // Tile 8,3 is where Portal was written; tile 30,30 holds nothing, so the hover text
        // disappears.
        hover.Show(8, 3);
        Assert.Contains("\"Complete  2\"", HostLoop.Screen()); // 10 grown to 40 at x2 a completion
        hover.Show(30, 30);
        Assert.DoesNotContain("Complete", HostLoop.Screen());
    }

    [Fact]
    public void The_tax_tab_shows_each_slot_with_what_it_took()
    {
        using Game game = new Game();
        // Slot 0 holds the placeholder Pending, slot 1 was activated at 900 s, and slot 2 has no
        // activation time.
        game.Run("run-1.run.json", 1, Start, 40, extra: ",\"taxSlots\":[{\"slotIndex\":0,\"effectId\":\"Pending\",\"activatedAtElapsedGameplaySeconds\":600},"
            + "{\"slotIndex\":1,\"effectId\":\"SlowConveyor\",\"activatedAtElapsedGameplaySeconds\":900},{\"slotIndex\":2,\"effectId\":\"LongerCraft\"}]");
        game.Start();
        HostLoop.Do("F10");
        // Tab-separated ledger: the order line names the picks, each entry line starts a slot's
        // record, and the res, item and itemres lines after an entry are its detail rows; the
        // second entry ends with -60%.
        File.WriteAllText(Path.Combine(game.Copies, "20261102-180012.tax.txt"),
            "pay\tCash\norder\tBlockTopSales\t\tLongerCraft\nentry\t0\tBlockTopSales\t0\t3\t-1\t0\t600\t\nres\tCash\t90\nitem\tGold\t3\nitemres\tCash\t30\nitemres\tLuxury\t150\n"
            + "entry\t1\tSlowConveyor\t0\t0\t-1\t0\t900\t-60%\n");
        HostLoop.Do("click:#1");
        HostLoop.Do("click:TaxHeader");
        string screen = HostLoop.Screen();
        // The slot's pick comes from the ledger's order, not the run's own placeholder.
        Assert.Contains("\"TaxSection0\" \"BlockTopSales\"", screen);
        Assert.Contains("\"TaxSection1\" \"SlowConveyor\" \"-60%\"", screen);
        // Slot 2 has an order but no entry line, so it shows a dash.
        Assert.Matches("\"TaxSection2\" \"LongerCraft\" \"-\"", screen);
        Assert.Contains("Gold", screen);
        HostLoop.Do("click:-");
        Assert.DoesNotContain("Gold", HostLoop.Screen()); // the detail rows fold away
    }
}
