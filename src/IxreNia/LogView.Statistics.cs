/*
 * Builds the statistics page of the run log from the run's JSON record, plus a button that copies
 * the run's map seed. BuildStatTab redraws the tab row from the shared `_statTab` index, adds a
 * two-choice switch on some tabs, then reads `statsSnapshot` from `_json` and draws the chosen
 * tab's content into `_detail`. Each tab click stores its index and calls ApplyTab; each switch
 * choice writes its config entry and then calls ApplyTab. Income and expense become grouped icon
 * cards, resources and items become icon tables with fixed number columns, and crafts prefer a
 * per-run recipe file over the snapshot's crafter counts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Fams;
using Items.Craft;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.LWFApp;
using Utility.Localization;

namespace IxreNia
{
    /// <summary>
    /// The log list, rebuilt from the run's structured record (RunData) instead
    /// of vanilla's flat text: cashflow cards and the stats tables.
    /// </summary>
    internal static partial class LogView
    {
        // ---- seed button ----------------------------------------------------

        private static void SeedButton(RectTransform row, RunSummary run, JObject json)
        {
            // SeedOf gives null when the run has no seed, and then no button is added and the row
            // is left as it was.
            string seed = SeedOf(run, json);
            if (seed == null)
            {
                return;
            }
            RectTransform button = Rect("SeedButton", row);
            // The faint white fill is also the button's target graphic, wired at the Button below.
            button.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.14f);
            HorizontalLayoutGroup group = button.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(14, 14, 0, 0);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleCenter;
            LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 32f;
            layout.preferredHeight = 32f;
            // The label is kept in a local so the click handler can swap its text and colour in
            // place.
            TextMeshProUGUI label = Cell(
                button, Message("MapSeed") + " " + StripRichText(Message("Copy")),
                SmallFont,
                TextColor, 0f, false);
            Button control = button.gameObject.AddComponent<Button>();
            control.targetGraphic = button.gameObject.GetComponent<Image>();
            // A dim pill still wants to brighten when the cursor finds it.
            ColorBlock colours = control.colors;
            colours.highlightedColor = new Color(1.8f, 1.8f, 1.8f, 1f);
            // ColorBlock is a struct, so the edited copy has to be assigned back or the highlight
            // change is lost.
            control.colors = colours;
            control.onClick.AddListener(delegate
            {
                // The captured seed string goes to the system clipboard, and the same label then
                // shows the completion message in the heading colour; this handler never sets it
                // back.
                GUIUtility.systemCopyBuffer = seed;
                label.text = Message("MapSeedCopyCompleted");
                label.color = HeadColor;
            });
        }

        // ---- tabs -----------------------------------------------------------

        /// <summary>
        /// A switch tab: a tinted box with its title, underlined while active,
        /// greyed out and not clickable when unusable.
        /// </summary>
        private static void AddTab(RectTransform row, string title, bool active, bool usable, UnityAction onClick)
        {
            // Active tabs use the normal text colour and inactive ones the dim colour; an unusable
            // tab further drops its text alpha to 0.35, whichever colour it started with.
            Color textColor = active ? TextColor : DimColor;
            if (!usable)
            {
                textColor.a = 0.35f;
            }
            RectTransform tab = Rect("Tab", row);
            LayoutElement layout = tab.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 38f;
            layout.preferredHeight = 38f;
            layout.flexibleWidth = 0f;
            Image face = tab.gameObject.AddComponent<Image>();
            Color tint = HeadColor;
            // The box tint is 0.3 alpha when active, 0.1 when usable but inactive, and 0.04 when
            // unusable; active is tested first, so an active unusable tab still gets 0.3.
            tint.a = active ? 0.3f : usable ? 0.1f : 0.04f;
            face.color = tint;
            HorizontalLayoutGroup group = tab.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(18, 18, 0, 0);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleCenter;
            Cell(tab, StripRichText(title), 24, textColor, 0f, false);
            if (active)
            {
                // A 3px underline along the tab's bottom edge, outside the layout.
                RectTransform line = Rect("Line", tab);
                // Ignoring layout keeps the horizontal group from placing the line; the anchors
                // stretch it along the bottom edge and offsetMax gives it its 3px height.
                line.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                line.anchorMin = new Vector2(0f, 0f);
                line.anchorMax = new Vector2(1f, 0f);
                line.pivot = new Vector2(0.5f, 0f);
                line.offsetMin = new Vector2(0f, 0f);
                line.offsetMax = new Vector2(0f, 3f);
                Image underline = line.gameObject.AddComponent<Image>();
                underline.color = HeadColor;
                // The underline takes no raycasts, so clicks over it still reach the tab's face.
                underline.raycastTarget = false;
            }
            // Unusable tabs stop here without a Button, so they do not react to clicks.
            if (!usable)
            {
                return;
            }
            Button control = tab.gameObject.AddComponent<Button>();
            // No transition: the look comes only from the tints set above, which are redrawn when
            // the page is rebuilt after a click.
            control.transition = Selectable.Transition.None;
            control.targetGraphic = face;
            control.onClick.AddListener(onClick);
        }

        /// <summary>
        /// The stats page: one row of switch tabs (income, expense, resources,
        /// items, crafts), the tab's number switch, then its content.
        /// </summary>
        private static void BuildStatTab()
        {
            // The array position is the tab index that `_statTab` holds and the if chain below
            // tests: 0 income, 1 expense, 2 resources, 3 items, 4 crafts. Each entry is also the
            // message key for the tab's title.
            string[] column = { "Income", "Expense", "Resources", "StatsColumnItem", "StatsTabCraft" };
            // The row is emptied first, since tabs are re-added on every call and would otherwise
            // pile up.
            Clear(_statTabRow);
            for (int i = 0; i < column.Length; i++)
            {
                // A C# for loop shares one variable across iterations, so without this copy every
                // delegate would see the final value 5, which the chain below would show as the
                // craft tab.
                int captured = i;
                AddTab(_statTabRow, Message(column[i]), _statTab == i, true,
                    delegate { _statTab = captured; ApplyTab(); });
            }
            Flex(_statTabRow);
            // The localized seconds word is fetched through Safe with "s" as the fallback and
            // given a leading slash; the craft switch uses it without the slash ("s", time per
            // craft) as its off label and with it ("/s", a rate) as its on label.
            string sec = "/" + Safe(() => LocalizedTextGetter.GetPactData("sec"), "s");
            // Income and expense get the number-format switch with the samples "1.2K" and "1,234";
            // resources and items get no switch.
            if (_statTab <= 1)
            {
                Switch(_statTabRow, "1.2K", "1,234", EconomyGraphPlugin.ShowFullNumbers);
            }
            else if (_statTab == 4)
            {
                Switch(_statTabRow, sec.Substring(1), sec, EconomyGraphPlugin.ShowCraftRate);
            }
            if (EconomyGraphPlugin.Instance != null)
            {
                // The plugin is told whether the expense side is showing; this is skipped while no
                // plugin instance exists.
                EconomyGraphPlugin.Instance.SetLogSide(_statTab == 1);
            }
            JObject stats = RunData.Obj(_json, "statsSnapshot");
            if (stats == null)
            {
                // Without a snapshot, the tabs and switch are still drawn and the content is a
                // single no-data row.
                NoData();
                return;
            }
            if (_statTab == 0)
            {
                BuildFlowCards(stats, "Income");
            }
            else if (_statTab == 1)
            {
                BuildFlowCards(stats, "Expense");
            }
            else if (_statTab == 2)
            {
                BuildResourceTable(stats);
            }
            else if (_statTab == 3)
            {
                BuildItemTable(stats);
            }
            else
            {
                BuildCraftTable(stats);
            }
        }

        /// <summary>
        /// A two-choice switch on the tab row: a pill of two conjoined choices,
        /// the selected one lit, the other clickable.
        /// </summary>
        private static void Switch(RectTransform row, string off, string on, ConfigEntry<bool> entry)
        {
            RectTransform box = Rect("Switch", row);
            LayoutElement layout = box.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 32f;
            layout.preferredHeight = 32f;
            layout.flexibleWidth = 0f;
            Image background = box.gameObject.AddComponent<Image>();
            // The pill's fill shows through the 2px padding and spacing as a frame around and
            // between the two choices, and it takes no raycasts itself.
            background.color = HeadColor;
            background.raycastTarget = false;
            HorizontalLayoutGroup group = box.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(2, 2, 2, 2);
            group.spacing = 2f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = true;
            // Exactly one choice is selected: the off one while the entry is false, the on one
            // while it is true. The fourth argument is the value a click writes.
            SwitchChoice(box, off, !entry.Value, false, entry);
            SwitchChoice(box, on, entry.Value, true, entry);
        }

        private static void SwitchChoice(RectTransform frame, string sample, bool selected, bool value, ConfigEntry<bool> entry)
        {
            RectTransform face = Rect("Choice", frame);
            Image image = face.gameObject.AddComponent<Image>();
            // The selected choice is filled with the heading colour and has black text; the other
            // is black with dim text.
            image.color = selected ? HeadColor : LWFColors.BLACK_COLOR;
            HorizontalLayoutGroup group = face.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(12, 12, 0, 0);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleCenter;
            Cell(face, sample, InfoFont, selected ? LWFColors.BLACK_COLOR : DimColor, 0f, false);
            // The selected choice gets no Button, since clicking the current value would change
            // nothing.
            if (selected)
            {
                return;
            }
            Button control = face.gameObject.AddComponent<Button>();
            control.transition = Selectable.Transition.None;
            control.targetGraphic = image;
            // The click writes the captured config entry and then calls ApplyTab so the page
            // reflects the new setting.
            control.onClick.AddListener(delegate { entry.Value = value; ApplyTab(); });
        }

        private static void NoData()
        {
            // Adds one row of the standard height to `_detail` holding the dim no-data message.
            Cell(Row(_detail, RowHeight), Message("StatsNoData"), Font, DimColor, 0f, false);
        }

        // ---- moneyflow cards ------------------------------------------------

        /// <summary>Income or expense, grouped by source into icon cards: one
        /// heading per source group, cards at most four to a line, each group's
        /// cards sorted by amount high to low.</summary>
        private static void BuildFlowCards(JObject stats, string side)
        {
            // The list records each title in first-seen order, so headings follow the order in
            // which their cash flows appear in the snapshot rather than the dictionary's order.
            List<string> order = new List<string>();
            Dictionary<string, List<JObject>> groups = new Dictionary<string, List<JObject>>();
            foreach (JObject flow in Objects(stats, "cashFlows"))
            {
                string kind = RunData.Str(flow, "kind");
                // The kind must begin with the side name, compared case-sensitively, so a kind
                // starting with "Income" lands only on the income tab; flows with no kind are
                // skipped.
                if (kind == null || !kind.StartsWith(side, StringComparison.Ordinal))
                {
                    continue;
                }
                // Several kinds can share one title; for example, every kind containing "Order"
                // goes into the one order group.
                string title = FlowTitle(kind);
                List<JObject> cards;
                if (!groups.TryGetValue(title, out cards))
                {
                    cards = new List<JObject>();
                    groups[title] = cards;
                    order.Add(title);
                }
                cards.Add(flow);
            }
            if (order.Count == 0)
            {
                NoData();
                return;
            }
            for (int h = 0; h < order.Count; h++)
            {
                List<JObject> cards = groups[order[h]];
                // Comparing b to a sorts by totalAmount from high to low; List.Sort is not stable,
                // so equal amounts may swap places.
                cards.Sort(delegate (JObject a, JObject b)
                {
                    return RunData.Long(b, "totalAmount").CompareTo(RunData.Long(a, "totalAmount"));
                });
                RectTransform heading = Row(_detail, 36);
                Cell(heading, order[h], Font, HeadColor, 0f, false);
                RectTransform strip = null;
                for (int i = 0; i < cards.Count; i++)
                {
                    // A new 68-high strip starts at cards 0, 4, 8 and so on, so six cards fill one
                    // strip of four and one of two; i starts at 0, so strip is set before it is
                    // first used.
                    if (i % 4 == 0)
                    {
                        strip = Row(_detail, 68);
                    }
                    string craft = RunData.Str(cards[i], "sourceId");
                    string kind = RunData.Str(cards[i], "kind");
                    // A flow with no sourceId whose kind contains "Order" is shown with the
                    // "FasterOrder" sprite key; kind is never null here because of the filter
                    // above.
                    if (craft == null && kind.IndexOf("Order", StringComparison.Ordinal) >= 0)
                    {
                        craft = "FasterOrder";
                    }
                    // Short formats the amount and follows the full-number switch.
                    Card(strip, AnySprite(craft), Short(RunData.Long(cards[i], "totalAmount")));
                }
                // The space below each group.
                Gap(Row(_detail, 8), 1f);
            }
        }

        private static string FlowTitle(string kind)
        {
            // The first match wins, in this order, and the test is case-sensitive, so a kind
            // containing both "Sale" and "Craft" files under sale; kinds that match nothing go
            // under other.
            if (kind.IndexOf("Sale", StringComparison.Ordinal) >= 0)
            {
                return Message("StatsColumnSale");
            }
            if (kind.IndexOf("Debuff", StringComparison.Ordinal) >= 0)
            {
                return Message("DebuffRelic");
            }
            if (kind.IndexOf("BuffRelic", StringComparison.Ordinal) >= 0)
            {
                return Message("Relic") + " / " + Message("Buff");
            }
            if (kind.IndexOf("Order", StringComparison.Ordinal) >= 0)
            {
                return Message("Order");
            }
            if (kind.IndexOf("Repayment", StringComparison.Ordinal) >= 0)
            {
                return Message("Repayment");
            }
            if (kind.IndexOf("Pact", StringComparison.Ordinal) >= 0)
            {
                return Message("Pact");
            }
            if (kind.IndexOf("Tax", StringComparison.Ordinal) >= 0)
            {
                return Message("Tax");
            }
            if (kind.IndexOf("Craft", StringComparison.Ordinal) >= 0)
            {
                return Message("StatsTabCraft");
            }
            return Message("StatsReasonOther");
        }

        private static void Card(RectTransform row, Sprite icon, string amount)
        {
            RectTransform card = Rect("Card", row);
            LayoutElement layout = card.gameObject.AddComponent<LayoutElement>();
            // Each card is fixed at 214 by 60, fitting four to one 68-high strip.
            layout.minWidth = 214f;
            layout.preferredWidth = 214f;
            layout.flexibleWidth = 0f;
            layout.minHeight = 60f;
            layout.preferredHeight = 60f;
            Image background = card.gameObject.AddComponent<Image>();
            background.color = new Color(1f, 1f, 1f, 0.08f);
            background.raycastTarget = false;
            HorizontalLayoutGroup group = card.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.padding = new RectOffset(10, 12, 0, 0);
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.MiddleLeft;
            // The source icon, then the cash icon and the amount at the right.
            Icon(card, icon, 44);
            Flex(card);
            Icon(card, AnySprite("Cash"), 24);
            Cell(card, amount, Font, TextColor, 0f, true);
        }

        private static string Short(long value)
        {
            // The magnitude picks the unit and the sign is added back by hand, because the K and M
            // branches divide the absolute value.
            long abs = value < 0 ? -value : value;
            string sign = value < 0 ? "-" : "";
            // With full numbers on, or below 10,000, the value is printed whole with group
            // separators and its own sign; for example, 9999 becomes "9,999".
            if (EconomyGraphPlugin.ShowFullNumbers.Value || abs < 10000L)
            {
                return value.ToString("N0");
            }
            if (abs < 1000000L)
            {
                // For example, 12345 divides to 12.345 and prints as "12.3K".
                return sign + (abs / 1000f).ToString("0.#") + "K";
            }
            // For example, -2500000 gives "-2.5M"; up to two decimals are kept.
            return sign + (abs / 1000000f).ToString("0.##") + "M";
        }

        /// <summary>
        /// Uses the same thresholds as Short but ignores the full-number switch and does no sign
        /// handling, so any negative value takes the N0 branch. It is used for recipe yields and
        /// ingredient counts.
        /// </summary>
        private static string Compact(long value)
        {
            if (value < 10000L)
            {
                return value.ToString("N0");
            }
            if (value < 1000000L)
            {
                return (value / 1000f).ToString("0.#") + "K";
            }
            return (value / 1000000f).ToString("0.##") + "M";
        }

        // ---- resource / item / craft tables ---------------------------------

        private static void BuildResourceTable(JObject stats)
        {
            // Rows are drawn in snapshot order, one per resource, with added, consumed and
            // end-of-run stock columns.
            List<JObject> rows = Objects(stats, "resources");
            if (rows.Count == 0)
            {
                NoData();
                return;
            }
            RectTransform header = Row(_detail, RowHeight);
            Gap(header, IconSize); // the icon column's width over the heading
            Cell(header, Message("Resources"), SmallFont, DimColor, -1f, false);
            Cell(header, Message("StatsColumnAdd"), SmallFont, DimColor, NumberWidth, true);
            Cell(header, Message("StatsColumnConsume"), SmallFont, DimColor, NumberWidth, true);
            Cell(header, Message("StatsColumnStock"), SmallFont, DimColor, NumberWidth, true);
            for (int i = 0; i < rows.Count; i++)
            {
                JObject row = rows[i];
                // The tag id drives both the icon and the display name lookups.
                string tagId = RunData.Str(row, "tagId");
                RectTransform line = Row(_detail, RowHeight);
                Icon(line, AnySprite(tagId), IconSize);
                Cell(line, AnyName(tagId), SmallFont, TextColor, -1f, false);
                Cell(line, Count(row, "addedTotal"), SmallFont, TextColor, NumberWidth, true);
                Cell(line, Count(row, "consumedTotal"), SmallFont, TextColor, NumberWidth, true);
                Cell(line, Count(row, "stockAtEnd"), SmallFont, TextColor, NumberWidth, true);
            }
        }

        private static void BuildItemTable(JObject stats)
        {
            // Same layout as the resource table, with produced, delivered and consumed columns
            // keyed by itemId.
            List<JObject> rows = Objects(stats, "items");
            if (rows.Count == 0)
            {
                NoData();
                return;
            }
            RectTransform header = Row(_detail, RowHeight);
            Gap(header, IconSize); // the icon column's width over the heading
            Cell(header, Message("StatsColumnItem"), SmallFont, DimColor, -1f, false);
            Cell(header, Message("StatsColumnProduction"), SmallFont, DimColor, NumberWidth, true);
            Cell(header, Message("Deliver"), SmallFont, DimColor, NumberWidth, true);
            Cell(header, Message("StatsColumnConsume"), SmallFont, DimColor, NumberWidth, true);
            for (int i = 0; i < rows.Count; i++)
            {
                JObject row = rows[i];
                string itemId = RunData.Str(row, "itemId");
                RectTransform line = Row(_detail, RowHeight);
                Icon(line, AnySprite(itemId), IconSize);
                Cell(line, AnyName(itemId), SmallFont, TextColor, -1f, false);
                Cell(line, Count(row, "producedTotal"), SmallFont, TextColor, NumberWidth, true);
                Cell(line, Count(row, "deliveredTotal"), SmallFont, TextColor, NumberWidth, true);
                Cell(line, Count(row, "consumedTotal"), SmallFont, TextColor, NumberWidth, true);
            }
        }

        /// <summary>Craft setting: the recipe list grouped by crafter when the
        /// run's recipe file is there, otherwise the plain list of crafter
        /// counts per recipe at run end.</summary>
        private static void BuildCraftTable(JObject stats)
        {
            List<JObject> counts = Objects(stats, "craftConfiguration");
            // The recipe file is looked up beside the current run; when it yields any objects, the
            // detailed grouped list is drawn and the snapshot counts only supply each recipe's
            // working crafter count.
            List<JObject> recipes = LoadObjects(EconomyGraphPlugin.FindRunFile(_run, ".recipes.json"));
            if (recipes.Count > 0)
            {
                BuildRecipeList(recipes, counts);
                return;
            }
            if (counts.Count == 0)
            {
                NoData();
                return;
            }
            RectTransform header = Row(_detail, RowHeight);
            Gap(header, IconSize); // the icon column's width over the heading
            Flex(header);
            Cell(header, Message("StatsColumnPlacedCount"), SmallFont, DimColor, NumberWidth, true);
            for (int i = 0; i < counts.Count; i++)
            {
                JObject row = counts[i];
                string recipeId = RunData.Str(row, "recipeId");
                // Rows with a recipe show their active crafters; a row without one shows the
                // unassigned crafter count, with "-" as its name.
                long count = RunData.Long(row, recipeId != null ? "activeCrafterCount" : "unassignedCrafterCount");
                RectTransform line = Row(_detail, RowHeight);
                Icon(line, RecipeSprite(recipeId), IconSize);
                Cell(line, recipeId != null ? RecipeName(recipeId) : "-", SmallFont, TextColor, 300f, false);
                Cell(line, CrafterName(RunData.Str(row, "crafterKind")), SmallFont, DimColor, -1f, false);
                Cell(line, count.ToString("N0"), SmallFont, TextColor, NumberWidth, true);
            }
        }

        /// <summary>
        /// Recipe list grouped by crafter kind: a head row (icon + name) and a
        /// header row per kind, then one row per recipe with working crafters
        /// (count, result, ingredients, speed, produced count), sorted by the
        /// working count high to low.
        /// </summary>
        private static void BuildRecipeList(List<JObject> recipes, List<JObject> crafts)
        {
            // Working counts are keyed as crafter kind, a slash, then recipe id; rows without a
            // recipe id are skipped, and when a key repeats, the later row overwrites the earlier
            // one.
            Dictionary<string, long> working = new Dictionary<string, long>();
            foreach (JObject craft in crafts)
            {
                string recipeId = RunData.Str(craft, "recipeId");
                if (recipeId != null)
                {
                    working[RunData.Str(craft, "crafterKind") + "/" + recipeId] = RunData.Long(craft, "activeCrafterCount");
                }
            }
            // Speed as items per second, or as seconds per craft.
            bool perSecond = EconomyGraphPlugin.ShowCraftRate.Value;
            // Kinds are collected in order of first appearance in the recipe file; duplicates and
            // recipes with no kind are dropped.
            List<string> kinds = new List<string>();
            foreach (JObject recipe in recipes)
            {
                string kind = RunData.Str(recipe, "kind");
                if (kind != null && !kinds.Contains(kind))
                {
                    kinds.Add(kind);
                }
            }
            string sec = Safe(() => LocalizedTextGetter.GetPactData("sec"), "s");
            bool any = false;
            foreach (string kind in kinds)
            {
                // Only recipes of this kind with a positive working count are kept; a kind where
                // nothing is working is skipped entirely, heading included.
                List<JObject> books = recipes.FindAll(delegate (JObject row)
                {
                    long held;
                    return RunData.Str(row, "kind") == kind
                        && working.TryGetValue(kind + "/" + RunData.Str(row, "id"), out held)
                        && held > 0;
                });
                if (books.Count == 0)
                {
                    continue;
                }
                // The indexer cannot miss here because the filter above only kept recipes whose
                // key exists; b before a puts the highest working count first.
                books.Sort(delegate (JObject a, JObject b)
                {
                    return working[kind + "/" + RunData.Str(b, "id")]
                        .CompareTo(working[kind + "/" + RunData.Str(a, "id")]);
                });
                // A 14-high gap goes before every group except the first; the same flag decides
                // the no-data row at the end.
                if (any)
                {
                    Gap(Row(_detail, 14), 1f);
                }
                any = true;
                RectTransform head = Row(_detail, 44);
                // The crafter's head sprite is preferred, and the face icon from CrafterSprite is
                // used when it is null.
                Icon(head, CrafterHead(kind) ?? CrafterSprite(kind), RowHeight);
                Cell(head, CrafterName(kind), 24, HeadColor, 0f, false);
                RectTransform info = Row(_detail, 32);
                Cell(info, Message("StatsColumnPlacedCount"), InfoFont, DimColor, CraftCountWidth, true);
                Gap(info, 16f);
                Cell(info, Message("StatsColumnItem"), InfoFont, DimColor, 392f, false);
                Cell(info, Message("FamRecipeCurrent"), InfoFont, DimColor, CraftRecipeWidth, false);
                // The header matches the speed column: "/s" in rate mode and "s" in time mode.
                Cell(info, perSecond ? "/" + sec : sec, InfoFont, DimColor, CraftTimeWidth, true);
                Cell(info, Message("StatsColumnProduction"), InfoFont, DimColor, CraftTotalWidth, true);
                for (int i = 0; i < books.Count; i++)
                {
                    JObject row = books[i];
                    JObject result = RunData.Obj(row, "result");
                    string resultId = RunData.Str(result, "id");
                    RectTransform line = Row(_detail, RowHeight);
                    Cell(line, working[kind + "/" + RunData.Str(row, "id")].ToString("N0"),
                        Font, TextColor, CraftCountWidth, true);
                    Gap(line, 16f);
                    Icon(line, AnySprite(resultId), IconSize);
                    Cell(line, AnyName(resultId), SmallFont, TextColor, CraftItemWidth, false);
                    Cell(line, "x" + Compact(RunData.Long(result, "count")),
                        SmallFont, TextColor, CraftYieldWidth, false);
                    // The ingredients in a fixed-width strip of their own,
                    // its padding zeroed.
                    RectTransform follow = Row(line, RowHeight);
                    HorizontalLayoutGroup flow = follow.GetComponent<HorizontalLayoutGroup>();
                    flow.padding = new RectOffset(0, 0, 0, 0);
                    // The fixed strip width keeps the speed and production columns aligned no
                    // matter how many ingredients a recipe has.
                    LayoutElement flowSize = follow.GetComponent<LayoutElement>();
                    flowSize.minWidth = CraftRecipeWidth;
                    flowSize.preferredWidth = CraftRecipeWidth;
                    flowSize.flexibleWidth = 0f;
                    foreach (JObject ingredient in Objects(row, "ingredients"))
                    {
                        string ingredientId = RunData.Str(ingredient, "id");
                        // Ingredients without an id are skipped and leave no gap in the strip.
                        if (ingredientId == null)
                        {
                            continue;
                        }
                        Icon(follow, AnySprite(ingredientId), IconSize);
                        Cell(follow, "x" + Compact(RunData.Long(ingredient, "count")),
                            SmallFont, TextColor, CraftIngredientWidth, false);
                    }
                    // The recipe's time is read as seconds per craft. In rate mode the speed is
                    // the result count over that time, so a count of 2 in 4 seconds shows "0.5". A
                    // time of zero or less shows "-" instead of dividing by it. In time mode the
                    // seconds are printed directly.
                    double seconds = RunData.Num(row, "time");
                    string speed = perSecond
                        ? (seconds > 0 ? (RunData.Long(result, "count") / seconds).ToString("0.##") : "-")
                        : seconds.ToString("0.##");
                    Cell(line, speed, SmallFont, TextColor, CraftTimeWidth, true);
                    // A recipe with no "made" field shows "-" rather than zero.
                    Cell(line, RunData.Has(row, "made") ? RunData.Long(row, "made").ToString("N0") : "-",
                        SmallFont, TextColor, CraftTotalWidth, true);
                }
            }
            if (!any)
            {
                // Reached when no crafter kind had a recipe with working crafters.
                NoData();
            }
        }

        private static Sprite CrafterSprite(string kind)
        {
            try
            {
                // The kind string must name a CrafterKind exactly, since Enum.Parse is
                // case-sensitive here; a null or unknown name throws, as may the fam lookups, and
                // any exception returns a null sprite.
                return FamTypes.GetFaceIcon(FamTypes.GetFamTypeFromCrafterKind(
                    (CrafterKind)Enum.Parse(typeof(CrafterKind), kind)));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
