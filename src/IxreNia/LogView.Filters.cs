using System;
using System.Collections.Generic;
using System.IO;
using Fams;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxreNia
{
    // The log: a catalogue of the saved runs, a card per run.
    internal static partial class LogView
    {
        // The patron marks of the filter row (multi select), taken from the runs themselves and sorted by the game's patron order.
        static void AddPatronFilters()
        {
            var present = new List<string>();
            for (int i = 0; i < _runs.Count; i++)
            {
                var run = _runs[i];
                if (run.Patrons == null) continue;
                foreach (var patron in run.Patrons)
                    if (!string.IsNullOrEmpty(patron) && !present.Contains(patron)) present.Add(patron);
            }
            // Without any patron on any run, no patron marks are drawn.
            if (present.Count == 0) return;
            // Unknown ids sort as int.MaxValue and land at the end. List.Sort is unstable, so
            // their order among themselves can vary.
            present.Sort((a, b) => PatronOrder(a).CompareTo(PatronOrder(b)));

            for (int i = 0; i < present.Count; i++)
            {
                string patron = present[i];
                bool selected = _patronFilter.Contains(patron);

                var rect = Rect("Patron", _filterRow);
                var size = rect.gameObject.AddComponent<LayoutElement>();
                size.minWidth = 34; size.preferredWidth = 34; size.minHeight = 34; size.preferredHeight = 34;
                var image = rect.gameObject.AddComponent<Image>();
                image.sprite = PatronSprite(patron);
                image.preserveAspect = true;
                // The filter holds at most three patrons. With three chosen, every other mark is
                // dimmed further and takes no click.
                bool full = !selected && _patronFilter.Count >= MaxPatronFilter; // three set already, a fourth cannot be added
                // Full alpha when this mark is chosen or no filter is set. 0.3 when other marks
                // are chosen, 0.12 when the filter is full.
                image.color = new Color(1f, 1f, 1f, selected || _patronFilter.Count == 0 ? 1f : (full ? 0.12f : 0.3f));

                // A stripe under the chosen.
                if (selected)
                {
                    var sub = Rect("On", rect);
                    sub.anchorMin = new Vector2(0f, 0f); sub.anchorMax = new Vector2(1f, 0f);
                    sub.pivot = new Vector2(0.5f, 1f);
                    sub.anchoredPosition = new Vector2(0f, 1f);
                    sub.sizeDelta = new Vector2(0f, 3f);
                    var line = sub.gameObject.AddComponent<Image>();
                    line.color = HeadColor;
                    line.raycastTarget = false;
                }

                if (full)
                {
                    image.raycastTarget = false; // it cannot be added, so it cannot be clicked
                    continue;
                }

                var button = rect.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None; // the pixel colour itself carries the state
                button.targetGraphic = image;
                button.onClick.AddListener(() =>
                {
                    // Remove returns false when the patron is absent, so one click toggles it. The
                    // page goes back to 0 because the filtered count changes.
                    if (!_patronFilter.Remove(patron)) _patronFilter.Add(patron);
                    _listPage = 0;
                    RefreshList();
                });
            }
        }

        /// <summary>
        /// Enum.Parse throws on null, empty or unknown names and is case-sensitive, so all of these
        /// fall to the end. A numeric string parses as that number.
        /// </summary>
        static int PatronOrder(string id)
        {
            // The game's own order.
            try { return (int)Enum.Parse(typeof(BaseSystem.Patron), id); }
            catch (Exception) { return int.MaxValue; }
        }

        // The favourites sit in their own file beside the copies.
        static string FavoritesPath()
        {
            return Path.Combine(RunData.CopyDirectory(), "favorites.txt");
        }

        static bool IsFavorite(RunSummary run)
        {
            // Favourites are read once and kept in memory. If the read fails, the set stays as far
            // as it got and is not read again, so a later save writes out only what is in memory.
            if (_favorites == null)
            {
                _favorites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(FavoritesPath()))
                        foreach (var line in File.ReadAllLines(FavoritesPath()))
                            if (line.Trim().Length > 0) _favorites.Add(line.Trim());
                }
                catch (Exception e) { EconomyGraphPlugin.Log.LogWarning("[view] cannot read the favorites: " + e.Message); }
            }
            // Favourites are keyed by file name alone, with case ignored, so runs with the same
            // file name in different folders share one mark.
            return _favorites.Contains(Path.GetFileName(run.Path));
        }

        static void SetFavorite(RunSummary run, bool favorite)
        {
            // This loads the set from disk first; without it, a save made before any star had been
            // drawn would overwrite the file with this one name alone.
            IsFavorite(run);
            string name = Path.GetFileName(run.Path);
            if (favorite) _favorites.Add(name); else _favorites.Remove(name);
            try
            {
                Directory.CreateDirectory(RunData.CopyDirectory());
                // The whole set is rewritten on every change, in the set's own order. If the write
                // fails, the change still holds in memory for this session.
                File.WriteAllLines(FavoritesPath(), new List<string>(_favorites).ToArray());
            }
            catch (Exception e) { EconomyGraphPlugin.Log.LogWarning("[view] cannot save the favorites: " + e.Message); }
        }

        // The star marks a run as a favourite; unmarked it stays faint.
        static void StarButton(RectTransform row, RunSummary run, bool favorite)
        {
            var cell = Rect("Star", row);
            var size = cell.gameObject.AddComponent<LayoutElement>();
            size.minWidth = 30; size.preferredWidth = 30; size.minHeight = 30; size.preferredHeight = 30;

            var mesh = cell.gameObject.AddComponent<MapMesh>();
            // The invisible quad makes the whole 30 by 30 cell clickable, not just the star's
            // points.
            mesh.Quad(0f, 0f, 30f, 30f, new Color32(255, 255, 255, 0)); // the carrier of the raycast, invisible
            mesh.Star(new Vector2(15f, 15f), 11f, 4.6f, favorite ? StarColor : new Color32(255, 255, 255, 50));

            var button = cell.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None; // the star colour carries it, not the button tints
            button.targetGraphic = mesh;
            // The target is fixed when the row is built. Each click rebuilds the list, so the next
            // button carries the new state.
            bool to = !favorite;
            button.onClick.AddListener(() => { SetFavorite(run, to); RefreshList(); });
        }

        // A faint rule that parts groups of the filter row.
        static void FilterDivider()
        {
            Gap(_filterRow, 6f);
            var divider = Rect("Divider", _filterRow);
            var size = divider.gameObject.AddComponent<LayoutElement>();
            size.minWidth = 2; size.preferredWidth = 2; size.minHeight = 30; size.preferredHeight = 30;
            var line = divider.gameObject.AddComponent<Image>();
            line.color = new Color(1f, 1f, 1f, 0.25f);
            line.raycastTarget = false;
            Gap(_filterRow, 18f);
        }

        // The star toggle: the star faint when off, full with a stripe when only the favourites show.
        static void StarToggle()
        {
            bool on = EconomyGraphPlugin.OnlyFavorites.Value;

            var cell = Rect("StarToggle", _filterRow);
            var size = cell.gameObject.AddComponent<LayoutElement>();
            size.minWidth = 36; size.preferredWidth = 36; size.minHeight = 36; size.preferredHeight = 36;

            var mesh = cell.gameObject.AddComponent<MapMesh>();
            mesh.Quad(0f, 0f, 36f, 36f, new Color32(255, 255, 255, 0));
            Color32 starColor = StarColor;
            if (!on) starColor.a = 80;
            mesh.Star(new Vector2(18f, 17f), 14f, 5.8f, starColor);
            if (on) mesh.Quad(0f, 34f, 36f, 3f, HeadColor); // the lit star keeps its stripe

            var button = cell.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None; // the star colour carries it, not the button tints
            button.targetGraphic = mesh;
            button.onClick.AddListener(() =>
            {
                EconomyGraphPlugin.OnlyFavorites.Value = !EconomyGraphPlugin.OnlyFavorites.Value;
                _listPage = 0;
                RefreshList();
            });
            Gap(_filterRow, 10f);
        }

        // Reset: back to the defaults, page 1, everything shown. Lit while a filter is on.
        static void ResetFilters()
        {
            bool lit = EconomyGraphPlugin.OnlyFavorites.Value || _patronFilter.Count > 0;
            Gap(_filterRow, 10f);

            var cell = Rect("Reset", _filterRow);
            var size = cell.gameObject.AddComponent<LayoutElement>();
            size.minWidth = 36; size.preferredWidth = 36; size.minHeight = 36; size.preferredHeight = 36;

            var mesh = cell.gameObject.AddComponent<MapMesh>();

            // A ring with its arrow head written as a triangle, in the body text's ink.
            Color32 ink = TextColor;
            if (!lit) ink.a = 60;
            mesh.Quad(0f, 0f, 36f, 36f, new Color32(255, 255, 255, lit ? (byte)24 : (byte)8));
            Vector2 centre = new Vector2(18f, 19f);
            // These values are the radians for -50 and 230 degrees, an arc of 280 degrees.
            float from = -0.87266463f, to = 4.0142574f; // the arc from -50 to 230 degrees
            const float radius = 10f, stroke = 3.2f;
            Vector2 previous = centre + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * radius;
            // Fourteen segments of 20 degrees each. Joining the chords leaves the last point
            // exactly at the end of the arc.
            for (int i = 1; i <= 14; i++)
            {
                float angle = Mathf.Lerp(from, to, i / 14f);
                Vector2 next = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                mesh.Line(previous, next, stroke, ink);
                previous = next;
            }

            // The arrow head on the stroke's end, angled along it.
            Vector2 along = new Vector2(-Mathf.Sin(to), Mathf.Cos(to)); // across the stroke
            Vector2 forward = new Vector2(Mathf.Cos(to), Mathf.Sin(to));
            // The tip sits 8 beyond the end, along the way the arc runs (counterclockwise). The
            // 12-wide base straddles the ring radially.
            mesh.Triangle(previous + along * 8f, previous + forward * 6f, previous - forward * 6f, ink);

            // An unlit reset gets no button, so it takes no click.
            if (!lit) return;

            var button = cell.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None; // the ring colour carries it, not the button tints
            button.targetGraphic = mesh;
            button.onClick.AddListener(() =>
            {
                EconomyGraphPlugin.OnlyFavorites.Value = false;
                _patronFilter.Clear();
                _listPage = 0;
                RefreshList();
            });
        }

        // The hide toggle of a row: a cross hides the run, a plus brings it back.
        static void HideButton(RectTransform row, RunSummary run, bool hidden)
        {
            // A plain x when the font lacks the multiplication sign.
            bool glyph = _font != null && _font.HasCharacter('×', true);
            var label = Cell(row, hidden ? "+" : (glyph ? "×" : "x"), Font, DimColor, 30f, false);
            label.alignment = TextAlignmentOptions.Center;
            // The label must receive raycasts, or the button on it never sees a click.
            label.raycastTarget = true;

            var button = label.gameObject.AddComponent<Button>();
            button.targetGraphic = label;
            var colors = button.colors;
            colors.highlightedColor = new Color(1.6f, 1.6f, 1.6f, 1f); // Unity's highlighted multiplies: 160%
            button.colors = colors;
            bool to = !hidden;
            button.onClick.AddListener(() => { SetHidden(run, to); RefreshList(); });
        }

        // The pager opposite the filters: a back chevron and its mirror.
        static void AddPager(int pages)
        {
            // The flexible gap pushes the pager to the far end of the filter row.
            Flex(_filterRow);
            PageButton(-1, pages);
            // The page is shown one-based: page index 0 of 5 reads "1/5".
            Cell(_filterRow, (_listPage + 1) + "/" + pages, Font, TextColor, 60f, false).alignment = TextAlignmentOptions.Center;
            PageButton(1, pages);
        }

        static void PageButton(int by, int pages)
        {
            var cell = Rect("Page", _filterRow);
            var size = cell.gameObject.AddComponent<LayoutElement>();
            size.minWidth = 34; size.preferredWidth = 34; size.minHeight = 30; size.preferredHeight = 30;

            int to = _listPage + by;
            bool present = to >= 0 && to < pages;
            var mesh = cell.gameObject.AddComponent<MapMesh>();
            mesh.Quad(0f, 0f, 34f, 30f, new Color32(255, 255, 255, 24));
            // Where no page waits the chevron stands faint and takes no click, but keeps its room.
            Color32 ink = present ? TextColor : new Color(1f, 1f, 1f, 0.2f);
            mesh.Arrow(2f, 0f, 30f, new Vector2(by, 0f), ink);
            // A page that doesn't exist keeps its cell, so the counter does not shift, but no
            // button is added.
            if (!present) return;

            var button = cell.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None; // the chevron carries it
            button.targetGraphic = mesh;
            button.onClick.AddListener(() =>
            {
                _listPage = to;
                RefreshList();
                var scroll = _listFrame != null ? _listFrame.GetComponent<ScrollRect>() : null;
                // A verticalNormalizedPosition of 1 is the top, so a new page opens at its first
                // row.
                if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            });
        }

        internal static void OnRowEnter(RowHover row)
        {
            if (row.Back != null) row.Back.color = HoverColor;
            ShowPreview(row.Run);
        }
        internal static void OnRowExit(RowHover row)
        {
            // Leaving a row restores the selected colour if it is the selected row, and its own
            // base colour otherwise.
            if (row.Back != null) row.Back.color = (row.Back == _selectedRow) ? SelectedColor : row.Base;
        }

        // The preview pane at the right of the panel. It repaints only when the hovered run changes.
        static void BuildPreviewPane(RectTransform panel)
        {
            _preview = Rect("Preview", panel);
            _preview.anchorMin = new Vector2(1f, 0f); _preview.anchorMax = new Vector2(1f, 1f); // right aside of the list
            _preview.pivot = new Vector2(1f, 0.5f);
            // This gives a pane 640 wide, 24 from the right and bottom edges and 150 below the
            // top.
            _preview.offsetMin = new Vector2(-PreviewWidth - 24f, 24f); _preview.offsetMax = new Vector2(-24f, -150f);
            var backing = _preview.gameObject.AddComponent<Image>();
            backing.color = new Color(1f, 1f, 1f, 0.04f);
            backing.raycastTarget = false;
            _preview.gameObject.AddComponent<RectMask2D>(); // content too tall for it cannot climb into the heading
            var column = _preview.gameObject.AddComponent<VerticalLayoutGroup>();
            column.padding = new RectOffset(12, 12, 10, 10);
            column.spacing = 4;
            column.childControlWidth = true; column.childControlHeight = true;
            column.childForceExpandWidth = true; column.childForceExpandHeight = false;
            // Forgetting the last run makes the next hover repaint into the new pane.
            _previewRun = null;
        }

        // The card of the hovered run: the result, the dates, the patrons, the pacts ten icons to a line, the crafts and the income.
        static void ShowPreview(RunSummary run)
        {
            // A re-hover of the same run object keeps the card as it is; the comparison is by
            // reference.
            if (_preview == null || run == null || run == _previewRun) return;
            // The run is recorded before the try. A run that fails to preview is not retried until
            // another run has been hovered.
            _previewRun = run;
            // The pane is cleared before building, so a failure part-way leaves a partial card up.
            Clear(_preview);

            try
            {
                JObject json;
                if (!_previewJson.TryGetValue(run.Path, out json))
                {
                    // The cache is emptied all at once when it reaches 300 entries; nothing is
                    // evicted one at a time.
                    if (_previewJson.Count >= 300) _previewJson.Clear(); // a browsing session, not a database
                    json = RunData.Read(run.Path);
                    _previewJson[run.Path] = json;
                }

                var title = Row(_preview, 44);
                var verdict = Cell(title, ResultText(run), 28, ResultColor(run), 0f, false);
                verdict.fontStyle = FontStyles.Bold;
                Refit(verdict);
                Gap(title, 12f);
                Cell(title, RunName(run), Font, TextColor, 0f, false);
                Cell(title, DifficultyName(run.Difficulty), Font, DimColor, 0f, false);

                var dated = Row(_preview, RowHeight);
                Cell(dated, "#" + run.Sequence, Font, DimColor, 0f, false);
                Cell(dated, run.StartedLocal.ToString("yyyy-MM-dd HH:mm"), Font, DimColor, 0f, false);
                Gap(dated, 12f);
                Cell(dated, Clock(run.ElapsedSeconds), Font, TextColor, 0f, false);
                Gap(dated, 12f);
                Cell(dated, Message("Repayment"), Font, DimColor, 0f, false); // the game's label
                Cell(dated, Repayments(run), Font, TextColor, 0f, false);

                var cast = Row(_preview, RowHeight);
                for (int i = 0; run.Patrons != null && i < run.Patrons.Length; i++) Icon(cast, PatronSprite(run.Patrons[i]), 36);
                Flex(cast);
                SeedButton(cast, run, json);

                var pacts = Objects(json, "pactHistory");
                if (pacts.Count > 0)
                {
                    PreviewHead(Message("PactHistory") + "  " + pacts.Count);
                    RectTransform tray = null;
                    for (int i = 0; i < pacts.Count; i++)
                    {
                        // A new tray opens at pacts 0, 10, 20 and so on, giving ten icons to a
                        // line.
                        if (i % 10 == 0) tray = Row(_preview, 56);
                        Icon(tray, PactSprite(run, RunData.Str(pacts[i], "pactId")), PreviewIcon);
                    }
                }

                // The crafts, then the money.
                var snapshot = RunData.Obj(json, "statsSnapshot");

                // Only the working craft lines go up: the most crafters first, the count and the recipe on each.
                var crafts = Objects(snapshot, "craftConfiguration").FindAll(c =>
                    RunData.Str(c, "recipeId") != null && RunData.Long(c, "activeCrafterCount") > 0);
                // The craft lines are sorted by crafter count, largest first.
                crafts.Sort((a, b) => RunData.Long(b, "activeCrafterCount").CompareTo(RunData.Long(a, "activeCrafterCount")));
                if (crafts.Count > 0)
                {
                    PreviewHead(Message("StatsTabCraft"));
                    RectTransform craftRow = null;
                    // At most 12 chips are shown, four to a row.
                    for (int i = 0; i < crafts.Count && i < 12; i++)
                    {
                        if (i % 4 == 0) craftRow = Row(_preview, 50);
                        string crafter = RunData.Str(crafts[i], "crafterKind");
                        Chip(craftRow, CrafterHead(crafter) ?? CrafterSprite(crafter),
                            RecipeSprite(RunData.Str(crafts[i], "recipeId")),
                            "x" + RunData.Long(crafts[i], "activeCrafterCount").ToString("N0"), 144f);
                    }
                }

                // Income by the run's own requirements, deduplicated; a run that asks only for cash falls back to the money flows.
                var income = new List<string>();
                var isItem = new List<bool>();
                bool any = false;
                foreach (var milestone in Objects(json, "repaymentMilestones"))
                {
                    string id = RunData.Str(milestone, "requirementId");
                    // The first milestone for an id decides whether it is an item or a resource.
                    if (string.IsNullOrEmpty(id) || income.Contains(id)) continue;
                    income.Add(id);
                    isItem.Add(RunData.Str(milestone, "requirementType") == "Item");
                    // Any requirement other than Cash switches to the per-requirement view. A
                    // Cash-only list falls back to the cash flows below.
                    if (id != "Cash") any = true;
                }
                if (any)
                {
                    PreviewHead(Message("Income"));
                    RectTransform grid = null;
                    // Only drawn chips count towards the limit of 8, two rows of 4. A requirement
                    // with no matching stat entry is skipped without using a slot.
                    for (int i = 0, shown = 0; i < income.Count && shown < 8; i++)
                    {
                        long total = -1;
                        if (isItem[i])
                        {
                            foreach (var item in Objects(snapshot, "items"))
                                if (RunData.Str(item, "itemId") == income[i]) { total = RunData.Long(item, "producedTotal"); break; }
                        }
                        else foreach (var resource in Objects(snapshot, "resources"))
                                if (RunData.Str(resource, "tagId") == income[i]) { total = RunData.Long(resource, "addedTotal"); break; }
                        // A total of -1 means no entry matched. A found total of zero is still
                        // shown.
                        if (total < 0) continue;
                        if (shown % 4 == 0) grid = Row(_preview, 50);
                        shown++;
                        Chip(grid, AnySprite(income[i]), null, Short(total), 144f);
                    }
                }
                else
                {
                    var flows = Objects(snapshot, "cashFlows").FindAll(f =>
                    {
                        string kind = RunData.Str(f, "kind");
                        // Only kinds starting with "Income" and with a positive total count. The
                        // match is ordinal, so case matters.
                        return kind != null && kind.StartsWith("Income", StringComparison.Ordinal) && RunData.Long(f, "totalAmount") > 0;
                    });
                    flows.Sort((a, b) => RunData.Long(b, "totalAmount").CompareTo(RunData.Long(a, "totalAmount")));
                    if (flows.Count > 0)
                    {
                        PreviewHead(Message("Income"));
                        RectTransform grid = null;
                        // These are the eight largest flows, since the list is sorted by amount in
                        // descending order.
                        for (int i = 0; i < flows.Count && i < 8; i++)
                        {
                            if (i % 4 == 0) grid = Row(_preview, 50);
                            string source = RunData.Str(flows[i], "sourceId");
                            string kind = RunData.Str(flows[i], "kind");
                            // The kind is never null here because the filter above required it.
                            if (source == null && kind.IndexOf("Order", StringComparison.Ordinal) >= 0) source = "FasterOrder";
                            Chip(grid, AnySprite(source), null, Short(RunData.Long(flows[i], "totalAmount")), 144f);
                        }
                    }
                }
            }
            catch (Exception e) { EconomyGraphPlugin.Log.LogWarning("[view] cannot preview #" + run.Sequence + ": " + e.Message); }
        }

        static void PreviewHead(string title)
        {
            // This adds a 6-high spacer row, then the 32-high title row.
            Gap(Row(_preview, 6), 1);
            Cell(Row(_preview, 32), title, SmallFont, HeadColor, 0f, false);
        }

        // A chip: one or two icons with the count next to them. The cell takes the given width, so the text never runs under the icons.
        static void Chip(RectTransform row, Sprite first, Sprite second, string text, float width)
        {
            var chip = Rect("Chip", row);
            var size = chip.gameObject.AddComponent<LayoutElement>();
            // A flexible width of zero stops the row from stretching the chip past its fixed
            // width.
            size.minWidth = width; size.preferredWidth = width; size.flexibleWidth = 0f; size.minHeight = 44; size.preferredHeight = 44;
            var backing = chip.gameObject.AddComponent<Image>();
            backing.color = new Color(1f, 1f, 1f, 0.08f);
            backing.raycastTarget = false;
            var group = chip.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(6, 8, 0, 0);
            group.spacing = 4;
            group.childControlWidth = true; group.childControlHeight = true;
            group.childForceExpandWidth = false; group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleLeft;
            Icon(chip, first, 36);
            if (second != null) Icon(chip, second, 36);
            // The flexible gap pushes the count to the chip's right edge.
            Flex(chip);
            Cell(chip, text, SmallFont, TextColor, 0f, true);
        }

        // A fam's idle figure in one of four directions. Fams with line poses use their front, back and side skins,
        // the other directions being mirrors; the rest have only the front view, mirrored where needed.
        static Figure FamFigure(int famType, int direction)
        {
            // Directions outside 0..3 give no figure.
            if (direction < 0 || direction > 3 || FigureFailed.Contains(famType)) return null;
            try
            {
                var data = SpineFigure.Load((EditIfFamAdd.FamType)famType);
                bool line = data.FindAnimation("l/act_idle") != null;
                string skin, animation;
                bool flip;
                if (line)
                {
                    // Direction 3 is the front, 1 is the back, and 0 and 2 are the side. Of these,
                    // 1 and 2 are drawn mirrored.
                    skin = direction == 3 ? "f" : direction == 1 ? "b" : "l";
                    animation = skin + "/act_idle";
                    flip = direction == 1 || direction == 2;
                }
                else
                {
                    // Fams without line poses: the forward view is their only one.
                    skin = data.FindSkin("f") != null ? "f" : data.DefaultSkin.Name;
                    animation = data.FindAnimation("f/act_idle") != null ? "f/act_idle" : "act_idle";
                    // Without line poses, directions 2 and 3 mirror the single front view.
                    flip = direction == 2 || direction == 3;
                }
                // A cache key like this one gives eight slots per fam and four skin indices, with
                // unknown skins sharing index 3. Fam 5's back skin is 5*8+1 = 41. Flip is left out
                // of the key because mirroring is applied when drawing.
                int key = famType * 8 + (skin == "f" ? 0 : skin == "b" ? 1 : skin == "l" ? 2 : 3);
                Sprite sprite;
                // A null cached sprite is rendered again rather than returned.
                if (!FigureSprites.TryGetValue(key, out sprite) || sprite == null)
                {
                    sprite = RenderFigure(SpineFigure.GetPose((EditIfFamAdd.FamType)famType, skin, animation, 0));
                    FigureSprites[key] = sprite;
                }
                return new Figure { Sprite = sprite, Flip = flip };
            }
            catch (Exception e)
            {
                // A fam that fails once is never tried again. Only the first failure across all
                // fams is logged.
                FigureFailed.Add(famType);
                if (!_figureFailLogged)
                {
                    _figureFailLogged = true;
                    EconomyGraphPlugin.Log.LogWarning("[view] cannot draw the figure of fam " + famType + ": " + e.Message);
                }
                return null;
            }
        }

        // The fam's head, cut from the front idle pose around the vertices of its head parts.
        // Null when the pose carries no head part.
        static Sprite FamHead(int famType)
        {
            Sprite sprite;
            // Null results are cached too, so a fam without a head, or one that threw, is not
            // worked out again.
            if (HeadSprites.TryGetValue(famType, out sprite)) return sprite;
            sprite = null;
            // Fam types of 0 or below, and fams whose figure already failed, get no head.
            if (famType > 0 && !FigureFailed.Contains(famType))
            {
                try
                {
                    var data = SpineFigure.Load((EditIfFamAdd.FamType)famType);
                    bool line = data.FindAnimation("l/act_idle") != null;
                    // Fams with line poses always use the "f" skin.
                    string skin = line || data.FindSkin("f") != null ? "f" : data.DefaultSkin.Name;
                    string animation = data.FindAnimation("f/act_idle") != null ? "f/act_idle" : "act_idle";
                    var pose = SpineFigure.GetPose((EditIfFamAdd.FamType)famType, skin, animation, 0f);

                    // The bounds of every batch whose slot or attachment is a head part.
                    float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
                    foreach (var batch in pose.Batches)
                    {
                        if (!IsHeadPart(batch.Slot) && !IsHeadPart(batch.Attachment)) continue;
                        // Vertices are stored as x, y pairs. A trailing odd value is ignored.
                        for (int v = 0; v + 1 < batch.Vertices.Length; v += 2)
                        {
                            left = Mathf.Min(left, batch.Vertices[v]); right = Mathf.Max(right, batch.Vertices[v]);
                            bottom = Mathf.Min(bottom, batch.Vertices[v + 1]); top = Mathf.Max(top, batch.Vertices[v + 1]);
                        }
                    }
                    // If no head vertex was found, the bounds stay at their start values and fail
                    // this test, so the result is null. A zero-width or zero-height head is also
                    // dropped.
                    if (left < right && bottom < top)
                    {
                        // The frame is a square 15% larger than the longer side. A 40 by 20 head
                        // gets a 46 frame.
                        float size = Mathf.Max(right - left, top - bottom) * 1.15f; // the frame keeps clear air around the head
                        // The square is centred on the head. With left 10 and right 50 the centre
                        // is 30, so the corner is 30 - 23 = 7.
                        float cornerLeft = (left + right) * 0.5f - size * 0.5f, cornerTop = (bottom + top) * 0.5f - size * 0.5f;
                        sprite = RenderRegion(pose, cornerLeft, cornerTop, size, HeadSize);
                    }
                }
                catch (Exception) { sprite = null; }
            }
            HeadSprites[famType] = sprite;
            return sprite;
        }
    }
}
