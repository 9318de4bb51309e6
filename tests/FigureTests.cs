/*
 * Checks how LogView turns Spine skeletons into fam figures for the map and heads for the info
 * box. Skeleton builds a SkeletonDataAsset in memory; like every stub Object it joins the live
 * list on creation, where the Find calls see it, and destroying it at the end of a test takes it
 * out again. Figure and Forget reach LogView's private method and static caches through Game's
 * reflection helpers. Each test makes its Game before calling Forget, so figures cached or failed
 * in an earlier test cannot answer for this one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Fams;
using Host;
using IxreNia;
using Spine;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LwfEconomy.Tests;

public class FigureTests
{
    // A fam skeleton: a body and, when asked, a head part above it; front, back and side skins
    // when it has line poses.
    private static Spine.Unity.SkeletonDataAsset Skeleton(string fam, bool lines, bool head = true)
    {
        SkeletonData data = new SkeletonData { Name = fam };
        BoneData root = new BoneData { Name = "root" }, neck = new BoneData { Name = "neck", Parent = root, Y = 40f };
        data.Bones.Add(root);
        data.Bones.Add(neck);
        data.Slots.Add(new SlotData { Name = "body", Bone = root, AttachmentName = "body" });
        data.Slots.Add(new SlotData { Name = head ? "f_head" : "hat", Bone = neck, AttachmentName = "face" });
        foreach (string name in lines ? new[] { "f", "b", "l" } : new[] { "default" })
        {
            Skin skin = new Skin(name);
            skin.Attachments[("body", "body")] = new RegionAttachment("body") { Width = 30f, Height = 60f };
            skin.Attachments[(head ? "f_head" : "hat", "face")] = new RegionAttachment("face") { Y = 20f, Width = 20f, Height = 20f };
            data.Skins.Add(skin);
            data.Animations.Add(new Spine.Animation(lines ? name + "/act_idle" : "act_idle"));
        }
        data.DefaultSkin = data.Skins[0];
        return new Spine.Unity.SkeletonDataAsset { name = fam, Data = data };
    }

    /// <summary>
    /// Gives null when FamFigure gives null; otherwise reads the figure's Flip and Sprite fields by
    /// name through reflection.
    /// </summary>
    private static (bool Flip, Sprite Sprite)? Figure(int fam, int direction)
    {
        object figure = Game.Call("FamFigure", fam, direction);
        if (figure == null) return null;
        return ((bool)figure.GetType().GetField("Flip").GetValue(figure), (Sprite)figure.GetType().GetField("Sprite").GetValue(figure));
    }

    private static void Forget()
    {
        // Each cache is fetched twice, once to find its Clear method and once as the target, and
        // is emptied in place.
        foreach (string cache in new[] { "FigureSprites", "FigureFailed", "HeadSprites" })
            Game.Get(typeof(LogView), cache).GetType().GetMethod("Clear").Invoke(Game.Get(typeof(LogView), cache), null);
    }

    [Fact]
    public void The_map_draws_fams_as_their_figures_and_the_info_box_shows_their_heads()
    {
        using Game game = new Game();
        Forget();
        var asset = Skeleton("Smith", lines: true);
        game.Run("run-1.run.json", 1, new DateTime(2026, 11, 2, 18, 0, 0, DateTimeKind.Utc), 40);
        game.Start();
        HostLoop.Do("F10");
        // One map object of fam 2 facing direction 1 at cell (5, 5), the cell the hover shows
        // below.
        MapFile.Write(Path.Combine(game.Copies, "run-1.map.gz"), 8, (60f, 0, new[] { new MapFile.Obj { Fam = 2, Dir = 1, X = 5, Y = 5 } }));
        HostLoop.Do("click:#1");
        HostLoop.Do("click:CheckFactory");
        // Single fails the test unless exactly one visible image named Icon carries a sprite 128
        // high.
        Image figure = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Single(i => i.name == "Icon" && i.sprite != null && i.sprite.rect.height == 128f);
        Assert.Equal(-1f, figure.transform.localScale.x); // the back view is the mirrored one
        Assert.Equal(39f, figure.sprite.rect.width); // 30 x 100 posed, scaled to 128 high

        MapHover hover = UnityEngine.Object.FindObjectsByType<MapHover>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
        hover.Show(5, 5);
        // The head in the info box is checked only by size: some visible image must hold a sprite
        // 96 wide.
        Assert.Contains(UnityEngine.Object.FindObjectsByType<Image>(FindObjectsInactive.Exclude, FindObjectsSortMode.None),
            i => i.sprite != null && i.sprite.rect.width == 96f);
        // Destroying the asset removes it from the live list so later tests cannot find it.
        UnityEngine.Object.Destroy(asset);
    }

    [Fact]
    public void Direction_picks_skin_and_mirror_and_a_failed_fam_is_not_tried_again()
    {
        using Game game = new Game();
        game.Start();
        Forget();
        var lined = Skeleton("Smith", lines: true);
        var plain = Skeleton("Cook", lines: false, head: false);
        // No entry is null, so every direction 0 to 3 of fams 2 and 4 yields a figure, each with
        // the listed mirror flag.
        Assert.Equal(new bool?[] { false, true, true, false }, Enumerable.Range(0, 4).Select(d => Figure(2, d)?.Flip).ToArray());
        Assert.Equal(new bool?[] { false, false, true, true }, Enumerable.Range(0, 4).Select(d => Figure(4, d)?.Flip).ToArray());
        // Direction 4 lies outside 0 to 3 and gives no figure.
        Assert.Null(Figure(2, 4));
        var cached = (System.Collections.IDictionary)Game.Get(typeof(LogView), "FigureSprites");
        // Keys are fam * 8 + direction, so 2 * 8 + 1 = 17 is fam 2 facing 1; eight figures were
        // asked for, yet only these four keys are stored.
        Assert.Equal(new[] { 2 * 8 + 0, 2 * 8 + 1, 2 * 8 + 2, 4 * 8 + 3 }, cached.Keys.Cast<int>().OrderBy(k => k));

        // The head is cut around head parts only: none, no head.
        Assert.NotNull(Game.Call("FamHead", 2));
        Assert.Null(Game.Call("FamHead", 4));

        Assert.Null(Figure(3, 0)); // no skeleton loaded for it
        // A skeleton made after fam 3 failed is not used: the failure is remembered, so the second
        // call gives null without trying again.
        var late = Skeleton("Alchemist", lines: true);
        Assert.Null(Figure(3, 0));
        foreach (var asset in new[] { lined, plain, late }) UnityEngine.Object.Destroy(asset);
    }
}
