/*
 * Builds the run-log viewer's Unity UI in code and turns recorded run data into display text.
 * Layout helpers create RectTransform children under layout groups and size text cells by
 * measuring them on a shared hidden ruler label, which only works once _root exists. Name lookups
 * go through Safe, so a failed or empty localization shows the raw id instead. Selecting a row
 * loads the run's JSON, graph and map snapshots into shared static fields, then rebuilds the
 * summary line and the detail page. Filter checkboxes and sort headers change shared state and
 * call RefreshList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxreNia
{
    internal static partial class LogView
    {
        /// <summary>
        /// Adds one filter toggle to _filterRow: a colored box and a label, both clickable, that
        /// flip the bound config entry and call RefreshList. The look reflects entry.Value at build
        /// time only; a click changes the entry but does not recolor this box itself.
        /// </summary>
        private static void AddCheck(string text, Color color, ConfigEntry<bool> entry)
        {
            bool shown = entry.Value;
            if (!shown)
            {
                // Color is a struct parameter, so dimming to 35% alpha applies to both the box and
                // the label here and leaves the caller's value untouched.
                color.a = 0.35f;
            }

            RectTransform box = Rect("Box", _filterRow);
            var glyph = box.gameObject.AddComponent<Image>();
            glyph.color = color;
            var boxLayout = box.gameObject.AddComponent<LayoutElement>();
            boxLayout.minWidth = 20f;
            boxLayout.preferredWidth = 20f;
            boxLayout.preferredHeight = 20f;

            if (!shown)
            {
                // Insetting a stretched child by 3 on every side leaves a colored frame, so a
                // 20x20 box shows a 14x14 black hole and reads as unchecked.
                RectTransform hole = Rect("Hole", box);
                hole.anchorMin = Vector2.zero;
                hole.anchorMax = Vector2.one;
                hole.offsetMin = new Vector2(3f, 3f);
                hole.offsetMax = new Vector2(-3f, -3f);
                var inner = hole.gameObject.AddComponent<Image>();
                inner.color = Utility.LWFApp.LWFColors.BLACK_COLOR;
                // The hole ignores raycasts, so clicks fall through to the box Image that the
                // Button uses.
                inner.raycastTarget = false;
            }

            TextMeshProUGUI label = NewText(_filterRow, text, Font, color);
            label.raycastTarget = true;
            LayoutElement labelLayout = label.gameObject.AddComponent<LayoutElement>();
            // The label width is pinned to its measured width, rounded up, so the row never
            // squeezes it; empty text gets 0 without measuring.
            float width = string.IsNullOrEmpty(text) ? 0f : Mathf.Ceil(TextWidth(text, Font, FontStyles.Normal));
            labelLayout.minWidth = width;
            labelLayout.preferredWidth = width;
            Gap(_filterRow, 14f);

            // One handler serves both buttons, so a click on either the box or the label toggles
            // the same entry.
            void clicked()
            {
                entry.Value = !entry.Value;
                RefreshList();
            }

            var boxButton = box.gameObject.AddComponent<Button>();
            // With no transition the Button never tints its graphic, so the dimmed color set above
            // stays as built.
            boxButton.transition = Selectable.Transition.None;
            boxButton.targetGraphic = glyph;
            boxButton.onClick.AddListener(clicked);

            var labelButton = label.gameObject.AddComponent<Button>();
            labelButton.transition = Selectable.Transition.None;
            labelButton.targetGraphic = label;
            labelButton.onClick.AddListener(clicked);
        }

        /// <summary>
        /// Adds a clickable header cell for one sortable column; only the active column shows a
        /// direction mark and uses HeadColor.
        /// </summary>
        private static void AddSortHead(string title, int column, float width, bool right)
        {
            bool active = _sortColumn == column;
            string mark = "";
            if (active)
            {
                // Falls back to ASCII ^ and v when no font was found or the font lacks the
                // down-triangle glyph.
                bool glyphs = _font != null && _font.HasCharacter('▼', true, false);
                if (_sortAscending)
                {
                    mark = glyphs ? " ▲" : " ^";
                }
                else
                {
                    mark = glyphs ? " ▼" : " v";
                }
            }

            TextMeshProUGUI label = Cell(_headRow, title + mark, SmallFont, active ? HeadColor : DimColor, width, right);
            label.raycastTarget = true;
            var button = label.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = label;
            button.onClick.AddListener(delegate
            {
                // Clicking the active column flips direction; a new column always starts
                // descending. Example: column 1 ascending, click column 2 gives column 2
                // descending, click it again gives ascending.
                if (_sortColumn == column)
                {
                    _sortAscending = !_sortAscending;
                }
                else
                {
                    _sortColumn = column;
                    _sortAscending = false;
                }

                // Paging restarts at the first page so the new order is seen from its top.
                _listPage = 0;
                RefreshList();
            });
        }

        /// <summary>
        /// Removes every child of parent; each rebuild of a row or panel calls this before adding
        /// fresh children.
        /// </summary>
        private static void Clear(RectTransform parent)
        {
            // Reversed and deactivated at once: a destroyed row must not linger in the layout for a frame.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        /// <summary>
        /// Picks a TMP font so the viewer matches the game: first the text under the object named
        /// ButtonArchives, inactive ones included, else the first TMP text in the scene, else null,
        /// in which case NewText keeps the component's default font.
        /// </summary>
        private static void FindFont()
        {
            TextMeshProUGUI sample = null;
            GameObject archive = GameObject.Find("ButtonArchives");
            if (archive != null)
            {
                sample = archive.GetComponentInChildren<TextMeshProUGUI>(true);
            }

            if (sample == null)
            {
                // FindObjectsSortMode.None leaves the order unspecified, so which text supplies
                // the font in this fallback is arbitrary.
                TextMeshProUGUI[] all = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (all.Length > 0)
                {
                    sample = all[0];
                }
            }

            _font = sample != null ? sample.font : null;
        }

        /// <summary>A lane plus its viewport. ScrollRect needs its content to be a
        /// child of its viewport, so the content goes into the viewport.</summary>
        private static RectTransform Scroll(Transform parent, out ScrollRect scroll)
        {
            RectTransform lane = Rect("Scroll", parent);
            // The lane gets a faint white backing, at 4% alpha, to mark the scrollable area.
            lane.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.04f);
            scroll = lane.gameObject.AddComponent<ScrollRect>();

            RectTransform viewport = Rect("Viewport", lane);
            Stretch(viewport);
            // RectMask2D clips rows that scroll outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = Rect("Content", viewport);
            // Content is anchored to the top edge with a top-left pivot, so it grows downward as
            // rows are added while its top stays fixed.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            VerticalLayoutGroup group = content.gameObject.AddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(12, 12, 8, 8);
            group.spacing = 2f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            ContentSizeFitter fit = content.gameObject.AddComponent<ContentSizeFitter>();
            // The fitter sets the content height to the group's preferred height, which is what
            // gives the ScrollRect its scroll range.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement with no inertia stops exactly at either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 40f;
            return content;
        }

        // ----------------------------- building -----------------------------

        private static Image AddListRow(RectTransform list, RunSummary run, bool stripe)
        {
            // Builds one run row and returns its background Image, which Select receives to reset
            // the row's highlight; stripe picks the alternating background.
            RectTransform row = Row(list, RowHeight);
            var back = row.gameObject.AddComponent<Image>();
            back.color = stripe ? StripeColor : ClearColor;
            // An alpha-0 image still catches pointer events; cell labels have
            // raycastTarget = false, so the row body takes the clicks.
            var hover = row.gameObject.AddComponent<RowHover>();
            // RowHover gets the background, its resting color and the run, so it can restore the
            // color afterwards.
            hover.Back = back;
            hover.Base = back.color;
            hover.Run = run;

            bool hidden = IsHidden(run);
            if (hidden)
            {
                // Hidden runs stay in the list but are faded; CanvasGroup alpha applies to every
                // child cell at once.
                row.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
            }

            var button = row.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = back;
            button.onClick.AddListener(delegate { Select(back, run); });

            // The hide button is told the current state so it can show the matching toggle.
            HideButton(row, run, hidden);

            // Cell order: sequence, name, difficulty, result, time, repayments; time and
            // repayments use fixed widths and right alignment.
            Cell(row, "#" + run.Sequence, Font, DimColor, NumberColumn, false);
            Cell(row, RunName(run), Font, TextColor, _modeWidth, false);
            Cell(row, DifficultyName(run.Difficulty), Font, TextColor, _difficultyWidth, false);
            Cell(row, ResultText(run), Font, ResultColor(run), _resultWidth, false);
            Cell(row, Clock(run.ElapsedSeconds), Font, TextColor, 66f, true);
            Cell(row, Repayments(run), Font, TextColor, 110f, true);

            // Always three icon slots; a run with fewer patrons gets empty slots of the same size,
            // so the star column lines up across rows.
            for (int i = 0; i < 3; i++)
            {
                Icon(row, i < run.Patrons.Length ? PatronSprite(run.Patrons[i]) : null, IconSize);
            }

            Gap(row, 6f);
            StarButton(row, run, IsFavorite(run));
            return back;
        }
        // ----------------------------- data -----------------------------

        private static List<JObject> Objects(JObject o, string key)
        {
            // Keeps only JSON objects from the list under key; tokens of any other kind are
            // skipped.
            var list = new List<JObject>();
            foreach (JToken token in RunData.List(o, key))
            {
                if (token is JObject item)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>Whole seconds as m:ss.</summary>
        private static string Clock(double seconds)
        {
            // Truncates the fraction and lets minutes grow past 59: 125.9 gives "2:05", 3725 gives
            // "62:05".
            int total = (int)seconds;
            return total / 60 + ":" + (total % 60).ToString("00");
        }

        private static string Time(JObject o, string key)
        {
            // A missing key shows "-" rather than "0:00".
            if (!RunData.Has(o, key))
            {
                return "-";
            }

            return Clock(RunData.Num(o, key));
        }

        private static string Count(JObject o, string key)
        {
            // N0 groups thousands with the current culture, so 1234567 shows as "1,234,567" under
            // an English culture.
            return RunData.Long(o, key).ToString("N0");
        }

        /// <summary>
        /// Custom missions get a "[MOD]" prefix and show the localized mission name when it
        /// resolved, else the stored custom name; other runs show the mission name, or the
        /// FactoryDevelop message when the run has no mission.
        /// </summary>
        private static string RunName(RunSummary run)
        {
            if (!string.IsNullOrEmpty(run.CustomMissionName))
            {
                string localized = MissionName(run.Mission);
                // Safe returns the id itself on failure, so a result equal to run.Mission, empty,
                // or equal to one of the two fixed strings counts as unresolved.
                bool resolved = !string.IsNullOrEmpty(localized) && localized != run.Mission && localized != "GetTableFailed" && localized != "Not initialized";
                return "[MOD] " + (resolved ? localized : run.CustomMissionName);
            }

            if (run.Mission != null)
            {
                return MissionName(run.Mission);
            }

            return StripRichText(Message("FactoryDevelop"));
        }

        private static string ResultText(RunSummary run)
        {
            // Three outcomes: Victory, DefeatTimeUp, and every other end reason, which is shown as
            // an abort; ResultColor mirrors the same three cases.
            if (run.Result == "Victory")
            {
                return Message("DebtRepaid");
            }

            return run.EndReason == "DefeatTimeUp" ? Message("YouLose") : Message("AbortGame");
        }

        private static Color ResultColor(RunSummary run)
        {
            if (run.Result == "Victory")
            {
                return WinColor;
            }

            return run.EndReason == "DefeatTimeUp" ? LoseColor : DimColor;
        }

        private static string Message(string key)
        {
            // Gives the localized message, or the key itself when the lookup throws or returns
            // empty.
            return Safe(delegate { return Utility.Localization.LocalizedTextGetter.GetMessageData(key); }, key);
        }
        /// <summary>
        /// Parses the id as a difficulty enum name; an unknown name falls back to the id, and null
        /// gives an empty string.
        /// </summary>
        private static string DifficultyName(string id)
        {
            if (id == null)
            {
                return "";
            }

            return Safe(delegate
            {
                GameState.Difficulty level = (GameState.Difficulty)Enum.Parse(typeof(GameState.Difficulty), id);
                string localized = StripRichText(Utility.Localization.LocalizedTextGetter.GetDifficultyName(level));
                // Drops a leading number prefix with an ASCII or full-width period, so "2. Hard"
                // becomes "Hard".
                return System.Text.RegularExpressions.Regex.Replace(localized, @"^\s*\d+\s*[.．]\s*", "");
            }, id);
        }

        private static string MissionName(string id)
        {
            return Safe(delegate
            {
                return StripRichText(Utility.Localization.LocalizedTextGetter.GetSpecialMissionData(id));
            }, id);
        }

        private static string TaxName(string id)
        {
            if (id == null)
            {
                return "";
            }

            return Safe(delegate
            {
                return StripRichText(Utility.Localization.LocalizedTextGetter.GetTaxData(id));
            }, id);
        }

        private static string PatronName(string id)
        {
            return Safe(delegate
            {
                // Enum.Parse throws on an unknown patron id, and Safe turns that into the id
                // itself.
                BaseSystem.Patron patron = (BaseSystem.Patron)Enum.Parse(typeof(BaseSystem.Patron), id);
                return StripRichText(Utility.Localization.LocalizedTextGetter.GetPatronName(patron));
            }, id);
        }

        private static string CrafterName(string id)
        {
            if (id == null)
            {
                return "";
            }

            return Safe(delegate
            {
                Items.Craft.CrafterKind kind = (Items.Craft.CrafterKind)Enum.Parse(typeof(Items.Craft.CrafterKind), id);
                return StripRichText(Utility.Localization.LocalizedTextGetter.GetCharacterData(kind));
            }, id);
        }

        private static Sprite PatronSprite(string id)
        {
            try
            {
                // Any failure, including an unknown id, yields null, and Icon then leaves an empty
                // slot of the same size.
                return BaseSystem.Patrons.GetFaceIcon((BaseSystem.Patron)Enum.Parse(typeof(BaseSystem.Patron), id));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Uses the pact's NameKey from master data when the master is initialized and knows the
        /// id; otherwise the id doubles as the key. The formatter receives both.
        /// </summary>
        private static string PactName(string id)
        {
            if (id == null)
            {
                return "";
            }

            return Safe(delegate
            {
                string key = id;
                if (Pact.MasterData.PactMaster.IsInitialized && Pact.MasterData.PactMaster.TryGetProperty(id, out Pact.MasterData.PactPropertyDefinition def))
                {
                    key = def.NameKey;
                }

                return StripRichText(Pact.PactNameFormatter.GetDisplayName(id, key));
            }, id);
        }

        private static string AnyName(string id)
        {
            if (id == null)
            {
                return "";
            }

            return Safe(delegate
            {
                // A tag name takes precedence over an item name for the same id.
                return StripRichText(Items.Tag.TagParamGetter.HasTag(id) ? Items.Tag.TagParamGetter.GetName(id) : Items.ItemParamGetter.GetName(id));
            }, id);
        }
        // Reads the recipe's output straight from its definition.
        private static string RecipeResult(string recipeID)
        {
            // Null comes back for a null id, an unknown recipe, a definition without a result, an
            // empty result key, or any exception; callers then use the recipe id itself.
            if (recipeID == null)
            {
                return null;
            }

            try
            {
                if (!Items.Craft.RecipeDatabase.TryGetDefinition(recipeID, out Items.Craft.RecipeDefinition definition))
                {
                    return null;
                }
                if (definition == null || definition.Result == null)
                {
                    return null;
                }
                return string.IsNullOrEmpty(definition.Result.Key) ? null : definition.Result.Key;
            }
            catch (Exception) { return null; }
        }

        private static Sprite RecipeSprite(string recipeID)
        {
            // A known recipe shows its result's sprite; an unknown one is looked up as if its id
            // were an item or tag.
            return AnySprite(RecipeResult(recipeID) ?? recipeID);
        }

        private static string RecipeName(string recipeID)
        {
            return AnyName(RecipeResult(recipeID) ?? recipeID);
        }

        private static Sprite AnySprite(string id)
        {
            if (id == null)
            {
                return null;
            }

            try
            {
                if (Items.Tag.TagParamGetter.HasTag(id))
                {
                    return Items.Tag.TagParamGetter.GetSprite(id);
                }

                return Items.ItemParamGetter.GetSprite(id);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Drops everything from '&lt;' through '&gt;', brackets included: "&lt;b&gt;Iron&lt;/b&gt;
        /// Ore" becomes "Iron Ore". A '&lt;' without a closing '&gt;' drops the rest of the string.
        /// </summary>
        private static string StripRichText(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            var sb = new System.Text.StringBuilder(s.Length);
            bool inTag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<')
                {
                    inTag = true;
                    continue;
                }

                if (c == '>')
                {
                    inTag = false;
                    continue;
                }

                if (!inTag)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>Returns the fallback when the lookup throws or yields nothing.</summary>
        private static string Safe(Func<string> get, string fallback)
        {
            try
            {
                string value = get();
                // An empty string counts the same as a thrown exception.
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
            catch (Exception) { return fallback; }
        }

        // ----------------------------- rendering -----------------------------

        private static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            // worldPositionStays false keeps the new child's local values instead of adjusting
            // them to preserve a world position.
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Makes r fill its parent exactly.
        /// </summary>
        private static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = Vector2.zero;
            r.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Horizontal row whose children are sized from their own LayoutElements without
        /// stretching; equal min and preferred heights fix the row height.
        /// </summary>
        private static RectTransform Row(RectTransform parent, int height)
        {
            RectTransform row = Rect("Row", parent);
            var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(6, 6, 0, 0);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            LayoutElement el = row.gameObject.AddComponent<LayoutElement>();
            el.minHeight = height;
            el.preferredHeight = height;
            return row;
        }

        /// <summary>
        /// Single-line label that truncates with an ellipsis; null text becomes empty. It ignores
        /// raycasts, so callers that want clicks turn raycastTarget back on.
        /// </summary>
        private static TextMeshProUGUI NewText(Transform parent, string value, int size, Color color)
        {
            RectTransform rect = Rect("Text", parent);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                text.font = _font;
            }

            text.text = value ?? "";
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>0 sizes to the text, a positive width is pinned, negative flexes.</summary>
        private static TextMeshProUGUI Cell(RectTransform row, string value, int size, Color color, float width = 0f, bool right = false)
        {
            TextMeshProUGUI text = NewText(row, value, size, color);
            if (right)
            {
                text.alignment = TextAlignmentOptions.Right;
            }

            // With width 0 the cell is pinned to its measured width, rounded up; an empty value
            // gets no LayoutElement.
            if (width == 0f)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    var sized = text.gameObject.AddComponent<LayoutElement>();
                    float natural = Mathf.Ceil(TextWidth(value, size, FontStyles.Normal));
                    sized.minWidth = natural;
                    sized.preferredWidth = natural;
                }

                return text;
            }

            LayoutElement layout = text.gameObject.AddComponent<LayoutElement>();
            if (width > 0f)
            {
                layout.minWidth = width;
                layout.preferredWidth = width;

                // A value too long for its column steps down instead of truncating.
                if (!string.IsNullOrEmpty(value) && TextWidth(value, size, FontStyles.Normal) > width)
                {
                    text.enableAutoSizing = true;
                    text.fontSizeMax = size;
                    // Auto-size runs from the full size down to half, never below 10: size 20
                    // gives 10 to 20, size 16 gives 10 to 16.
                    text.fontSizeMin = Mathf.Max(10f, size * 0.5f);
                }
            }
            else
            {
                // A negative width grows to share the leftover row width, the same way Flex
                // spacers do.
                layout.minWidth = 0f;
                layout.preferredWidth = 0f;
                layout.flexibleWidth = 1f;
            }

            return text;
        }

        // Measured on a hidden ruler text in the running font.
        private static float TextWidth(string value, float size, FontStyles style)
        {
            // Measures 0 for empty text or before _root exists, so cells built before then get no
            // width.
            if (string.IsNullOrEmpty(value) || _root == null)
            {
                return 0f;
            }

            // The ruler is created once under _root, transparent and outside layout, then reused;
            // size and style are reset on each call.
            if (_ruler == null)
            {
                _ruler = NewText(_root.transform, "", Font, new Color(0f, 0f, 0f, 0f));
                _ruler.gameObject.name = "Ruler";
                _ruler.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                _ruler.rectTransform.sizeDelta = Vector2.zero;
            }

            _ruler.fontSize = size;
            _ruler.fontStyle = style;
            // GetPreferredValues gives the width of the text laid out on one line at the ruler's
            // current size and style.
            return _ruler.GetPreferredValues(value).x;
        }

        /// <summary>
        /// Re-pins a label's width after its text changed, with 2 units of slack: a measured 57.3
        /// becomes 60. Labels without a LayoutElement are left as they are.
        /// </summary>
        private static void Refit(TextMeshProUGUI t)
        {
            LayoutElement layout = t.GetComponent<LayoutElement>();
            if (layout == null)
            {
                return;
            }

            float width = Mathf.Ceil(TextWidth(t.text, t.fontSize, t.fontStyle)) + 2f;
            layout.minWidth = width;
            layout.preferredWidth = width;
        }

        private static void Icon(RectTransform row, Sprite sprite, int size)
        {
            // The square slot is reserved even with no sprite, so columns stay aligned.
            RectTransform rect = Rect("Icon", row);
            if (sprite != null)
            {
                var image = rect.gameObject.AddComponent<Image>();
                image.sprite = sprite;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }

            LayoutElement layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = size;
            layout.preferredWidth = size;
            layout.preferredHeight = size;
        }

        private static void Gap(RectTransform row, float width)
        {
            LayoutElement layout = Rect("Gap", row).gameObject.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
        }

        private static void Flex(RectTransform row)
        {
            // Spacer that takes the leftover width and pushes the following cells to the right
            // end.
            Rect("Flex", row).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// Loads a run into the shared viewer state: resets the clicked row to its resting color,
        /// loads the graph (false with no plugin instance), the map snapshots and the JSON, then
        /// builds the summary and page 1.
        /// </summary>
        private static void Select(Image row, RunSummary run)
        {
            RowHover hover = row != null ? row.GetComponentInParent<RowHover>() : null;
            if (row != null)
            {
                row.color = hover != null ? hover.Base : ClearColor;
            }

            _selectedRow = null;
            _run = run;
            _json = null;
            _hasGraph = EconomyGraphPlugin.Instance != null && EconomyGraphPlugin.Instance.LoadRunGraph(run);
            _mapShots = LoadMap(EconomyGraphPlugin.FindRunFile(run, MapSuffix));
            // The map starts on the last snapshot: 5 shots give step 4, none give -1.
            _mapStep = _mapShots.Count - 1;
            _mapPlaying = false;
            // The map is reset before the read, so a failed read leaves it cleared instead of
            // keeping the previous run's state.
            ResetMapFor(null);
            try
            {
                _json = RunData.Read(run.Path);
                ResetMapFor(_json);
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot read #" + run.Sequence + ": " + ex.Message);
            }

            // Runs even after a failed read, with _json left null.
            BuildSummary();
            ShowPage(1);
        }

        private static void BuildSummary()
        {
            // Rebuilds the title and summary line from _run and _json, which Select sets
            // beforehand.
            _resultTitle.text = ResultText(_run);
            _resultTitle.color = ResultColor(_run);

            Clear(_summaryRow);
            Cell(_summaryRow, "#" + _run.Sequence, Font, DimColor, 0f, false);
            Cell(_summaryRow, _run.StartedLocal.ToString("yyyy-MM-dd HH:mm"), Font, DimColor, 0f, false);
            Gap(_summaryRow, 16f);
            Cell(_summaryRow, Clock(_run.ElapsedSeconds), Font, TextColor, 0f, false);
            Gap(_summaryRow, 16f);
            Cell(_summaryRow, RunName(_run), Font, TextColor, 0f, false);
            Cell(_summaryRow, DifficultyName(_run.Difficulty), Font, DimColor, 0f, false);
            Gap(_summaryRow, 16f);
            for (int i = 0; i < _run.Patrons.Length; i++)
            {
                Icon(_summaryRow, PatronSprite(_run.Patrons[i]), IconSize);
                Cell(_summaryRow, PatronName(_run.Patrons[i]), Font, TextColor, 0f, false);
            }
            Gap(_summaryRow, 16f);
            Cell(_summaryRow, Message("Repayment"), Font, DimColor, 0f, false);
            Cell(_summaryRow, Repayments(_run), Font, TextColor, 0f, false);
            // Flex pushes the writer version to the row's right end.
            Flex(_summaryRow);
            Cell(_summaryRow, RunData.Str(_json, "writerAppVersion"), SmallFont, DimColor, 0f, false);
        }

        private static void ApplyTab()
        {
            // Tabs: 0 statistics, 1 pacts, 2 map, 3 taxes. Availability comes from the JSON lists
            // and the loaded map snapshots.
            bool hasPacts = Objects(_json, "pactHistory").Count > 0;
            bool hasMap = _mapShots.Count > 0;
            bool hasTaxes = Objects(_json, "taxSlots").Count > 0;
            // A tab with nothing to show falls back to Statistics.
            if ((_tab == 1 && !hasPacts) || (_tab == 2 && !hasMap) || (_tab == 3 && !hasTaxes))
            {
                _tab = 0;
            }

            Clear(_tabRow);
            // Each tab click sets _tab and re-enters ApplyTab, which rebuilds this row and the
            // detail pane.
            AddTab(_tabRow, Message("Statistics"), _tab == 0, true, delegate { _tab = 0; ApplyTab(); });
            AddTab(_tabRow, Message("PactHistory"), _tab == 1, hasPacts, delegate { _tab = 1; ApplyTab(); });
            AddTab(_tabRow, Message("CheckFactory"), _tab == 2, hasMap, delegate { _tab = 2; ApplyTab(); });
            AddTab(_tabRow, Message("TaxHeader"), _tab == 3, hasTaxes, delegate { _tab = 3; ApplyTab(); });
            Flex(_tabRow);
            // Placed after Flex, the seed cell sits at the row's right end.
            SeedCell(_tabRow, _run, _json, SmallFont);

            bool statistics = _tab == 0;
            bool map = _tab == 2;
            _statTabRow.gameObject.SetActive(statistics);
            // Statistics sub-tab 4 hides the graph, and the graph shows only when one was loaded.
            bool graphable = statistics && _hasGraph && _statTab != 4;
            bool chart = statistics && _statTab != 4;
            _graphArea.gameObject.SetActive(graphable);
            _detailScroll.gameObject.SetActive(!map);
            _mapPane.gameObject.SetActive(map);
            RectTransform allottedArea = (RectTransform)_detailScroll.transform;
            // The right edge leaves 836 units for the chart whenever a graphing sub-tab is active,
            // even with no graph loaded; the top sits below the sub-tab row on Statistics.
            allottedArea.offsetMax = new Vector2(chart ? -836f : -24f, statistics ? -StatTop : -ContentTop);

            Clear(_detail);
            // Build failures are logged and the pane is left partly built; the scroll position is
            // still reset.
            try
            {
                if (statistics)
                {
                    BuildStatTab();
                }
                else if (_tab == 1)
                {
                    BuildPactCards();
                }
                else if (_tab == 3)
                {
                    BuildTaxes();
                }
                else
                {
                    // Entering the map tab stops any running playback.
                    _mapPlaying = false;
                    BuildMap();
                }
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot show #" + _run.Sequence + ": " + ex);
            }

            // 1 is the top of the scroll range.
            _detailScroll.verticalNormalizedPosition = 1f;
        }

        // Click-to-copy on the map seed.
        private static void SeedCell(RectTransform row, RunSummary run, JObject json, int size)
        {
            // No seed means no label and no button.
            string seed = SeedOf(run, json);
            if (seed == null)
            {
                return;
            }

            Cell(row, Message("MapSeed"), size, DimColor, 0f, false);
            TextMeshProUGUI code = Cell(row, seed, size, TextColor, 0f, false);
            code.raycastTarget = true;
            Button button = code.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = code;
            // The click replaces code.text, but later clicks still copy the seed, not the
            // confirmation message.
            button.onClick.AddListener(delegate
            {
                GUIUtility.systemCopyBuffer = seed;
                code.text = Message("MapSeedCopyCompleted");
                code.color = HeadColor;
            });
        }

        /// <summary>
        /// Prefers the trimmed .seed.txt file next to the run and falls back to customSeed in the
        /// JSON; an unreadable file counts as absent, and an empty result becomes null.
        /// </summary>
        private static string SeedOf(RunSummary run, JObject json)
        {
            string seed = null;
            try
            {
                string path = EconomyGraphPlugin.FindRunFile(run, ".seed.txt");
                if (path != null)
                {
                    seed = File.ReadAllText(path).Trim();
                }
            }
            catch (Exception) { seed = null; }

            if (string.IsNullOrEmpty(seed))
            {
                seed = RunData.Str(json, "customSeed");
            }

            return string.IsNullOrEmpty(seed) ? null : seed;
        }
    }
}
