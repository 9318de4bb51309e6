/*
 * Reads a gzip-compressed binary log of map snapshots and draws the selected one as a zoomable,
 * pannable map inside the view's map pane. LoadMap reads a header version and count, then each
 * snapshot's time, an int and a length-prefixed blob that ParseShot decodes, with more fields per
 * object as the version rises; snapshots without owned land are dropped, and close ones are
 * merged. BuildMap clears the pane, computes one bounding box over owned land in every snapshot,
 * and fills layered meshes, icons and labels for the step in _mapStep. It then wires MapZoom and
 * MapHover to that geometry. The saved _mapScale and _mapPosition carry the user's zoom and pan
 * across rebuilds.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxreNia
{
    internal static partial class LogView
    {
        /// <summary>
        /// Returns the kept snapshots in file order. A null path gives an empty list, and any read
        /// or format error logs a warning and also yields an empty list, so callers never get a
        /// half-read file.
        /// </summary>
        private static List<MapShot> LoadMap(string path)
        {
            var shots = new List<MapShot>();
            if (path == null) return shots;
            try
            {
                // BinaryReader decodes little-endian primitives from the decompressed gzip stream,
                // so the writer must use the same layout.
                using (var file = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var gz = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress))
                using (var r = new System.IO.BinaryReader(gz))
                {
                    int version = r.ReadInt32();
                    // Only versions 1 to 8 are accepted, and this single value decides which
                    // optional fields ParseShot reads for every blob in the file.
                    if (version < 1 || version > 8) throw new System.IO.InvalidDataException("version " + version);
                    int count = r.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        var shot = new MapShot();
                        shot.Time = r.ReadSingle();
                        shot.Repaid = r.ReadInt32();
                        // Each body is read as a whole byte array of its stated length and parsed
                        // by its own reader, so the outer stream stays aligned on the next
                        // snapshot even if ParseShot leaves trailing bytes unread.
                        ParseShot(shot, r.ReadBytes(r.ReadInt32()), version);
                        bool own = false;
                        // Stops at the first owned land; a snapshot with none is skipped entirely.
                        for (int j = 0; j < shot.Lands.Count && !own; j++) own = shot.Lands[j].Own;
                        if (!own) continue;
                        // Snapshots under one second apart collapse into the later one, and the
                        // chain continues. Times 10.0, 10.6, 11.4 give one entry: 10.6 replaces
                        // 10.0, then 11.4 is 0.8 after 10.6 and replaces it too.
                        if (shots.Count > 0 && Mathf.Abs(shot.Time - shots[shots.Count - 1].Time) < 1f)
                            shots[shots.Count - 1] = shot;
                        else shots.Add(shot);
                    }
                }
            }
            catch (System.Exception e)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot read " + System.IO.Path.GetFileName(path) + ": " + e.Message);
                // Clearing discards whatever was read before the failure, so no partial history is
                // shown.
                shots.Clear();
            }
            return shots;
        }

        /// <summary>
        /// Layout is a land count, then X and Y as int16, biome as int32 and an owned flag per
        /// land, then an object count with per-object fields. Each version appends a block to the
        /// end of an object record, so older blobs simply stop earlier.
        /// </summary>
        private static void ParseShot(MapShot shot, byte[] bytes, int version)
        {
            using (var sub = new System.IO.BinaryReader(new System.IO.MemoryStream(bytes)))
            {
                int lands = sub.ReadInt32();
                for (int i = 0; i < lands; i++)
                {
                    var land = new MapLand();
                    land.X = sub.ReadInt16();
                    land.Y = sub.ReadInt16();
                    land.Biome = sub.ReadInt32();
                    land.Own = sub.ReadBoolean();
                    shot.Lands.Add(land);
                }
                int objs = sub.ReadInt32();
                for (int i = 0; i < objs; i++)
                {
                    var obj = new MapObj();
                    // BinaryReader.ReadString expects a 7-bit-encoded length prefix followed by
                    // UTF-8 bytes.
                    obj.Kind = sub.ReadString();
                    obj.Name = sub.ReadString();
                    obj.Fam = sub.ReadInt32();
                    obj.Dir = sub.ReadInt32();
                    obj.Recipe = sub.ReadString();
                    obj.Harvest = sub.ReadInt32();
                    // The cell count is a UInt16, so one object holds at most 65535 cells.
                    int cells = sub.ReadUInt16();
                    for (int j = 0; j < cells; j++)
                        obj.Cells.Add(new Vector2Int(sub.ReadInt16(), sub.ReadInt16()));
                    if (version >= 2)
                    {
                        int lx = sub.ReadInt16(), ly = sub.ReadInt16();
                        // A link X of -32768, the smallest int16, means no link; Link is still
                        // filled, so check HasLink before using it.
                        obj.HasLink = lx != -32768;
                        obj.Link = new Vector2Int(lx, ly);
                        obj.Id = sub.ReadString();
                        obj.Rarity = sub.ReadInt32();
                        obj.Patron = sub.ReadInt32();
                        obj.Reward = sub.ReadString();
                        int demands = sub.ReadUInt16();
                        for (int j = 0; j < demands; j++)
                        {
                            var d = new MapDemand();
                            d.Id = sub.ReadString();
                            d.Current = sub.ReadInt32();
                            d.Goal = sub.ReadInt32();
                            obj.Demands.Add(d);
                        }
                    }
                    if (version >= 3)
                    {
                        obj.RewardCount = sub.ReadInt32();
                        obj.Description = sub.ReadString();
                        obj.Done = sub.ReadBoolean();
                    }
                    // Version 4 adds type and text to demands already read, reusing Demands.Count
                    // rather than a new count. The pairs sit after the version 3 fields, not
                    // beside their demand entries.
                    if (version >= 4)
                        for (int j = 0; j < obj.Demands.Count; j++)
                        {
                            obj.Demands[j].Type = sub.ReadString();
                            obj.Demands[j].Text = sub.ReadString();
                        }
                    if (version >= 5)
                    {
                        int rates = sub.ReadUInt16();
                        for (int j = 0; j < rates; j++)
                        {
                            var rate = new MapRate();
                            rate.Kind = sub.ReadByte();
                            rate.Id = sub.ReadString();
                            rate.PerSec = sub.ReadSingle();
                            obj.Rates.Add(rate);
                        }
                    }
                    if (version >= 6)
                    {
                        int enchants = sub.ReadUInt16();
                        for (int j = 0; j < enchants; j++)
                            obj.Enchants.Add(sub.ReadString());
                    }
                    if (version >= 7)
                    {
                        obj.Speed = sub.ReadSingle();
                    }
                    if (version >= 8)
                    {
                        // The recipe block is present only when this flag is true; otherwise the
                        // record ends here.
                        bool hasRecipe = sub.ReadBoolean();
                        if (hasRecipe)
                        {
                            obj.RecipeTime = sub.ReadSingle();
                            obj.RecipeResult = sub.ReadString();
                            obj.RecipeResultCount = sub.ReadInt32();
                            int n = sub.ReadUInt16();
                            for (int j = 0; j < n; j++)
                            { string id = sub.ReadString(); obj.RecipeIngredients.Add(new KeyValuePair<string,int>(id, sub.ReadInt32())); }
                        }
                    }
                    shot.Objs.Add(obj);
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole map pane for the current step. It is also re-entered through
        /// MapZoom's Reset.
        /// </summary>
        private static void BuildMap()
        {
            // Saves the current zoom and pan before the content is cleared, so the rebuild can
            // restore them further down.
            if (_mapContent != null) { _mapScale = _mapContent.localScale.x; _mapPosition = _mapContent.anchoredPosition; }
            _mapContent = null;
            // The scroll frame survives only when there is something to draw; with no snapshots
            // every child is destroyed and the frame references are dropped below.
            var keep = _mapShots.Count > 0 ? _mapFrame : null;
            for (int i = _mapPane.childCount - 1; i >= 0; i--)
            {
                var child = _mapPane.GetChild(i);
                if (keep != null && child == keep) continue;
                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // old child right away.
                child.gameObject.SetActive(false);
                Object.Destroy(child.gameObject);
            }
            if (keep == null) { _mapFrame = null; _mapFrameContent = null; }
            if (_mapShots.Count == 0) return;
            // An out-of-range step, such as -1, falls back to the latest snapshot.
            if (_mapStep < 0 || _mapStep >= _mapShots.Count) _mapStep = _mapShots.Count - 1;
            var shot = _mapShots[_mapStep];

            var bar = Row(_mapPane, 36);
            bar.anchorMin = new Vector2(0f, 1f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(0f, 1f);
            bar.anchoredPosition = Vector2.zero;
            bar.sizeDelta = new Vector2(0f, 36f);
            GridButton(bar);
            Gap(bar, 6f);
            FitButton(bar);

            // The bounds span owned land in all snapshots, not just the shown one, so positions
            // stay fixed while stepping through time.
            int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;
            for (int k = 0; k < _mapShots.Count; k++)
            {
                var lands = _mapShots[k].Lands;
                for (int j = 0; j < lands.Count; j++)
                {
                    var land = lands[j];
                    if (!land.Own) continue;
                    if (land.X < minX) minX = land.X;
                    if (land.X > maxX) maxX = land.X;
                    if (land.Y < minY) minY = land.Y;
                    if (land.Y > maxY) maxY = land.Y;
                }
            }
            // No owned land anywhere leaves minX at int.MaxValue, so nothing can be placed; the
            // old content is cleared and the rest is skipped.
            if (minX > maxX)
            {
                if (_mapFrameContent != null) Clear(_mapFrameContent);
                return;
            }
            float cell = CellSize;
            // Each land spans 20 tiles of 28 units. Three lands across give a width of 3 * 20 * 28.
            float w = (maxX - minX + 1) * 20 * cell;
            // Height uses the same per-land size as width; rows are flipped below so larger Y
            // lands appear higher.
            float h = (maxY - minY + 1) * 20 * cell;
            var frame = _mapFrame;
            var root = _mapFrameContent;
            ScrollRect scroll;
            // The frame is built once and reused; later builds only empty its content.
            if (frame == null || root == null)
            {
                frame = Rect("MapScroll", _mapPane);
                Stretch(frame);
                // Leaves the top 40 units free for the 36-unit button bar.
                frame.offsetMax = new Vector2(0f, -40f);
                frame.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
                frame.gameObject.AddComponent<RectMask2D>();
                root = Rect("Content", frame);
                root.anchorMin = new Vector2(0f, 1f);
                root.anchorMax = new Vector2(0f, 1f);
                root.pivot = new Vector2(0.5f, 0.5f);
                scroll = frame.gameObject.AddComponent<ScrollRect>();
                scroll.content = root;
                scroll.viewport = frame;
                scroll.horizontal = true;
                scroll.vertical = true;
                // Free movement with no inertia, and the wheel does not scroll the ScrollRect.
                scroll.movementType = ScrollRect.MovementType.Unrestricted;
                scroll.inertia = false;
                scroll.scrollSensitivity = 0f;
                _mapFrame = frame;
                _mapFrameContent = root;
            }
            else Clear(root);
            root.sizeDelta = new Vector2(w, h);

            // Layers are added to root in draw order, later siblings drawing over earlier ones:
            // base, grid, symbols, icons, then the over layer on top.
            var mBase = Layer<MapMesh>("Base", root);
            var mGrid = Layer<MapMesh>("Grid", root);
            bool showGrid = EconomyGraphPlugin.ShowGrid.Value;
            var mSym = Layer<MapMesh>("Symbols", root);
            var icons = Rect("Icons", root);
            Stretch(icons);
            var mOver = Layer<MapMesh>("Over", root);
            var landCenters = new List<Vector2>();
            for (int i = 0; i < shot.Lands.Count; i++)
            {
                var land = shot.Lands[i];
                if (!land.Own) continue;
                var color = land.Biome >= 0 && land.Biome < BiomeColors.Length ? BiomeColors[land.Biome]
                    : new Color32(80, 80, 80, 255);
                // With minX = -1 and maxY = 2, a land at X 1, Y 0 lands at x = 2 * 20 * cell and y
                // = 2 * 20 * cell, since Y is measured down from the top row.
                float x = (land.X - minX) * 20 * cell, y = (maxY - land.Y) * 20 * cell;
                mBase.Quad(x, y, 20 * cell, 20 * cell, new Color32(0, 0, 0, 255));
                // The black quad under a 4-unit-smaller colored quad leaves a 2-unit border around
                // each land.
                mBase.Quad(x + 2f, y + 2f, 20 * cell - 4f, 20 * cell - 4f, color);
                // Centers are taken relative to the content's middle with y pointing up, matching
                // root's 0.5 pivot, for MapZoom.
                landCenters.Add(new Vector2(x + 10f * cell - w * 0.5f, h * 0.5f - (y + 10f * cell)));
                if (showGrid)
                {
                    var line = new Color32(0, 0, 0, 56);
                    for (int d = 1; d < 20; d++)
                    {
                        // 19 one-unit lines per axis, centered on interior tile boundaries and
                        // kept inside the 2-unit border.
                        mGrid.Quad(x + d * cell - 0.5f, y + 2f, 1f, 20 * cell - 4f, line);
                        mGrid.Quad(x + 2f, y + d * cell - 0.5f, 20 * cell - 4f, 1f, line);
                    }
                }
            }
            // Maps each occupied tile to its object for hover lookups; if two objects share a
            // tile, the later one wins.
            var byCell = new Dictionary<Vector2Int, MapObj>();
            var beltColor = new Color32(40, 44, 52, 255);
            var mgmBelt = new Color32(24, 74, 44, 255);
            var green = new Color32(120, 240, 130, 255);
            var ringPortal = new Color32(235, 235, 245, 255);
            var portalSprite = AnySprite("Summon-TransporterExit");
            for (int i = 0; i < shot.Objs.Count; i++)
            {
                var o = shot.Objs[i];
                bool belt = o.Kind == "ConveyorObject" || o.Kind == "Conveyor2Object";
                bool mgm = o.Kind == "Conveyor2Object";
                bool portal = o.Kind == "TransporterExitObject";
                bool harvestable = o.Kind == "HarvestableObject";
                Sprite sprite = null;
                if (harvestable)
                {
                    sprite = HarvestSprite(o.Harvest);
                }
                else if (!belt && !portal && o.Fam > 0)
                {
                    sprite = FaceSprite(o.Fam);
                }
                for (int k = 0; k < o.Cells.Count; k++)
                {
                    byCell[o.Cells[k]] = o;
                    // Object cells are in tile units, 20 tiles per land, so the land origin
                    // is scaled to match.
                    float x = (o.Cells[k].x - minX * 20) * cell;
                    // The top tile row of the top land, maxY * 20 + 19, maps to y = 0. With maxY =
                    // 0, tile y 19 gives 0 and tile y 0 gives 19 * cell.
                    float y = (maxY * 20 + 19 - o.Cells[k].y) * cell;
                    if (belt)
                    {
                        mBase.Quad(x + 2f, y + 2f, cell - 4f, cell - 4f, mgm ? mgmBelt : beltColor);
                        if (o.Dir >= 0 && o.Dir < 4)
                        {
                            // The arrow uses the direction two entries further on, wrapping at 4,
                            // so Dir 3 draws DirVectors[1].
                            mBase.Arrow(x, y, cell, DirVectors[(o.Dir + 2) % 4], mgm ? green : new Color32(120, 200, 255, 255));
                        }
                    }
                    else if (portal)
                    {
                        // With a sprite, the ring goes to the symbol layer handed to MapZoom;
                        // without one it is drawn into the base layer.
                        if (portalSprite != null)
                        {
                            MapIcon(icons, portalSprite, x + 1f, y + 1f, cell - 2f);
                            mSym.Frame(x + 3f, y + 3f, cell - 6f, cell - 6f, 4f, ringPortal);
                        }
                        else
                        {
                            mBase.Frame(x + 3f, y + 3f, cell - 6f, cell - 6f, 4f, ringPortal);
                        }
                    }
                    else if (harvestable)
                    {
                        // The gray square sits under the icon; if no sprite exists, the same
                        // square is also drawn into the base layer.
                        mSym.Quad(x + 7f, y + 7f, cell - 14f, cell - 14f, new Color32(170, 170, 170, 255));
                        if (sprite != null) MapIcon(icons, sprite, x + 1f, y + 1f, cell - 2f);
                        else mBase.Quad(x + 7f, y + 7f, cell - 14f, cell - 14f, new Color32(170, 170, 170, 255));
                    }
                    else if (o.Fam > 0)
                    {
                        // Families below 100 are drawn as discs, others as squares. Families 103
                        // and 104 get no figure, and their sprite turns -90 degrees per Dir step,
                        // so Dir 2 gives -180.
                        bool disc = o.Fam < 100;
                        if (disc) FamDisc(mSym, x, y, cell, FamColor(o.Fam));
                        else mSym.Quad(x + 2f, y + 2f, cell - 4f, cell - 4f, FamColor(o.Fam));
                        bool tableFamily = o.Fam == 103 || o.Fam == 104;
                        float rotation = tableFamily && o.Dir >= 0 && o.Dir < 4 ? -90f * o.Dir : 0f;
                        var fig = tableFamily ? null : FamFigure(o.Fam, o.Dir);
                        if (fig != null) MapIcon(icons, fig.Sprite, x, y, cell, 0f, fig.Flip);
                        else if (sprite != null) MapIcon(icons, sprite, x + 1f, y + 1f, cell - 2f, rotation);
                        else if (disc) FamDisc(mBase, x, y, cell, FamColor(o.Fam));
                        else mBase.Quad(x + 2f, y + 2f, cell - 4f, cell - 4f, FamColor(o.Fam));
                    }
                    else mBase.Quad(x + 2f, y + 2f, cell - 4f, cell - 4f, KindColor(o.Kind));
                }
                // Enchanted objects get an outline on every cell in the top layer.
                if (o.Enchants.Count > 0)
                {
                    for (int k = 0; k < o.Cells.Count; k++)
                    {
                        float x = (o.Cells[k].x - minX * 20) * cell;
                        float y = (maxY * 20 + 19 - o.Cells[k].y) * cell;
                        mOver.Frame(x + 1f, y + 1f, cell - 2f, cell - 2f, 4f, EnchantColor);
                    }
                }
                if (o.Cells.Count == 0) continue;
                // The first cell anchors the recipe icon, badge, count label and link; objects
                // without cells get none of these.
                float ax = (o.Cells[0].x - minX * 20) * cell, ay = (maxY * 20 + 19 - o.Cells[0].y) * cell;
                if (!string.IsNullOrEmpty(o.Recipe))
                {
                    var recipeSprite = RecipeSprite(o.Recipe);
                    if (recipeSprite != null)
                    {
                        // Offset 0.45 cell with size 0.6 cell reaches 1.05 cell, slightly past the
                        // tile's corner.
                        MapIcon(icons, recipeSprite,
                            ax + cell * 0.45f,
                            ay + cell * 0.45f,
                            cell * 0.6f);
                    }
                }
                Sprite badge = null;
                // A trade reward sprite takes priority; otherwise the first demand's sprite is
                // used.
                if (o.Kind == "TradeObject") badge = TradeRewardSprite(o);
                if (badge == null && o.Demands.Count > 0) badge = AnySprite(o.Demands[0].Id);
                if (badge != null) MapIcon(icons, badge, ax + 3f, ay + 3f, cell - 6f);
                int done = PortalCompletions(o);
                if (done > 0)
                {
                    var label = NewText(icons, done.ToString(), 15, Color.white);
                    label.fontStyle = FontStyles.Bold;
                    label.alignment = TextAlignmentOptions.BottomRight;
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.outlineWidth = 0.25f;
                    label.outlineColor = new Color32(0, 0, 0, 255);
                    var r = label.rectTransform;
                    r.anchorMin = new Vector2(0f, 1f);
                    r.anchorMax = new Vector2(0f, 1f);
                    r.pivot = new Vector2(0f, 1f);
                    // Content uses a top-left anchor, so the downward y is negated.
                    r.anchoredPosition = new Vector2(ax, -ay);
                    r.sizeDelta = new Vector2(cell, cell);
                }
                if (o.HasLink)
                {
                    var from = new Vector2(ax + cell * 0.5f, ay + cell * 0.5f);
                    // The target tile goes through the same tile-to-pixel mapping, and both ends
                    // sit at cell centers.
                    var to = new Vector2((o.Link.x - minX * 20) * cell + cell * 0.5f,
                        (maxY * 20 + 19 - o.Link.y) * cell + cell * 0.5f);
                    mOver.Line(from, to, 3f, new Color32(235, 235, 245, 200));
                }
            }

            var visual = frame.rect.size;
            // Before layout the frame can report a near-zero size, so a fixed viewport size stands
            // in.
            if (visual.x < 10f || visual.y < 10f) visual = new Vector2(1752f, 840f);
            // Fit never enlarges past 1. A 1752 by 840 view with w 1680 and h 1120 gives min(1.04,
            // 0.75), so 0.75.
            float fit = Mathf.Min(1f, Mathf.Min(visual.x / w, visual.y / h));
            // A saved scale restores the old zoom and pan; otherwise the content's center goes to
            // the view's center at fit scale.
            if (_mapScale > 0f)
            {
                root.localScale = new Vector3(_mapScale, _mapScale, 1f);
                root.anchoredPosition = _mapPosition;
            }
            else { root.localScale = new Vector3(fit, fit, 1f); root.anchoredPosition = new Vector2(visual.x * 0.5f, -visual.y * 0.5f); }
            _mapContent = root;
            var zoom = frame.GetComponent<MapZoom>();
            if (zoom == null) zoom = frame.gameObject.AddComponent<MapZoom>();
            zoom.Content = root;
            // The fit scale is the zoom floor, so the map can't shrink below fully visible.
            zoom.Min = fit;
            zoom.Max = 1.25f;
            zoom.Icons = icons.gameObject;
            zoom.Symbols = mSym.gameObject;
            zoom.IconScale = IconMinCell / cell;
            zoom.LandCenters = landCenters;
            // Reset clears the saved zoom before rebuilding, so the rebuild takes the fit branch.
            zoom.Reset = () => { _mapContent = null; _mapScale = 0f; BuildMap(); };
            zoom.Apply();

            // The info panel is recreated each build and hidden until hover shows it; its height
            // follows its contents.
            var box = Rect("Info", _mapPane);
            box.anchorMin = Vector2.zero;
            box.anchorMax = Vector2.zero;
            box.pivot = Vector2.zero;
            box.anchoredPosition = new Vector2(12f, 76f);
            box.sizeDelta = new Vector2(620f, 0f);
            var infoImage = box.gameObject.AddComponent<Image>();
            infoImage.color = new Color(0f, 0f, 0f, 0.85f);
            infoImage.raycastTarget = false;
            var infoLayout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            infoLayout.padding = new RectOffset(14, 14, 10, 10);
            infoLayout.childControlWidth = true;
            infoLayout.childControlHeight = true;
            infoLayout.childForceExpandHeight = false;
            var infoFit = box.gameObject.AddComponent<ContentSizeFitter>();
            infoFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            infoLayout.spacing = 2f;
            box.gameObject.SetActive(false);
            var hover = frame.GetComponent<MapHover>();
            if (hover == null) hover = frame.gameObject.AddComponent<MapHover>();
            // The hover component may be reused from a previous build, so its old state is
            // invalidated before new values are set.
            hover.Invalidate();
            hover.Content = root;
            hover.Step = step => StepMap(step);
            hover.Cell = cell;
            // OriginX and TopY are the tile offsets used in drawing, letting the hover map a
            // pointer position back to tile coordinates.
            hover.OriginX = minX * 20;
            hover.TopY = maxY * 20 + 19;
            hover.Show = (x, y) =>
            {
                // An x of int.MinValue means nothing is under the pointer, which hides the panel.
                bool shown = x != int.MinValue && byCell.TryGetValue(new Vector2Int(x, y), out MapObj o);
                if (shown) BuildInfo(box, byCell[new Vector2Int(x, y)]);
                box.gameObject.SetActive(shown);
            };
            hover.Refresh();
            BuildPactBox(shot);
            BuildPlayer();
        }

        /// <summary>
        /// Any exception or null from the plugin's tax face falls back to TaxPatronSprite(1).
        /// </summary>
        private static Sprite TaxFaceSprite()
        {
            Sprite tax = null;
            try { tax = EconomyGraphPlugin.Instance != null ? EconomyGraphPlugin.Instance.TaxFace() : null; }
            catch (System.Exception) { tax = null; }
            return tax ?? TaxPatronSprite(1);
        }
    }
}
