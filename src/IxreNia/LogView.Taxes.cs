/*
 * Builds the tax section of a run's detail view. For each saved tax slot it draws a header row
 * with the slot name, an optional patron face and summary numbers, then detail rows for items,
 * resources and tags, which a click on the header hides or shows. Face sprites are cached in
 * DialogueFaces, and failed names are kept in DialogueFaceMisses so lookups are not repeated. Pact
 * card descriptions are translated by storing the catalog text, language and variables beside each
 * card (AddRecastHints, FillCatalog), which CardDescription later recasts onto the current catalog
 * text. A hidden-runs list, loaded lazily into _hidden, and a patron filter decide which runs are
 * listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using UI.InGameDialogue;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Utility.Localization;
using Pact;
using BaseSystem;

namespace IxreNia
{
    internal static partial class LogView
    {
        static void BuildTaxes()
        {
            string payTag;
            // LoadTaxes yields the losses keyed by effect name and outputs payTag, the resource
            // whose amount fills the rightmost paid column in every row.
            var losses = LoadTaxes(EconomyGraphPlugin.FindRunFile(_run, TaxSuffix), out payTag);
            bool first = true;
            foreach (var slot in Objects(_json, "taxSlots"))
            {
                // The separator goes between slots, so none is drawn before the first one.
                if (!first) TaxSeparator();
                first = false;
                string effect = TaxEffect(slot);
                TaxLoss loss = null;
                if (effect != null) losses.TryGetValue(effect, out loss);
                bool activated = RunData.Has(slot, "activatedAtElapsedGameplaySeconds");
                // A slot that never activated shows no loss even if the file holds one; it gets a
                // dim "-" instead.
                if (!activated) loss = null;
                var head = Row(_detail, 48);
                // The marker starts blank and becomes "-" or "+" only when TaxExpandable finds
                // detail rows to toggle.
                var marker = Cell(head, " ", Font, DimColor, 22f, false); marker.alignment = TextAlignmentOptions.Center;
                Cell(head, Message("TaxSection" + RunData.Long(slot, "slotIndex")), Font, DimColor, 110f, false);
                Cell(head, TaxName(effect), Font, activated ? TextColor : DimColor, 0f, false);
                Flex(head);
                // A patron of 0 or less draws no face at all.
                if (loss != null && loss.Patron > 0)
                {
                    Sprite face = TaxDialogueFace(effect, loss.Patron);
                    int faceSize = IconSize;
                    // Only a dialogue face sizes the row. Its height is clamped to
                    // 64..128, plus 8 for padding; plain patron icons keep IconSize.
                    if (face != null && DialogueFaces.ContainsValue(face))
                    {
                        // Example: a face 200 pixels tall is clamped to 128, so the row becomes
                        // 136 high.
                        faceSize = Mathf.Clamp(Mathf.RoundToInt(face.rect.height), 64, 128);
                        var hold = head.GetComponent<LayoutElement>();
                        hold.minHeight = faceSize + 8f; hold.preferredHeight = faceSize + 8f;
                    }
                    Icon(head, face, faceSize);
                }
                // An activated slot with no loss gets no summary values at all, unlike the "-" of
                // an inactive slot.
                if (loss != null) TaxHeadValues(head, loss, payTag, effect);
                else if (!activated) TaxNumber(head, null, "-", Font, IconSize, DimColor);
                Gap(head, TaxRightPad);
                // Detail rows exist only for a loss. Every row is collected so the header can
                // toggle them together.
                if (loss == null) continue;
                var detailRows = new List<GameObject>();
                // Each item row shows the item's count and name, up to TaxResourceSlots other
                // resource columns, and then the item's share of payTag.
                for (int i = 0; i < loss.Items.Count; i++)
                {
                    var sub = TaxSubRow(); Icon(sub, AnySprite(loss.Items[i].Id), TaxSubIcon);
                    Cell(sub, "x" + loss.Items[i].Count.ToString("N0"), TaxSubFont, TextColor, 0f, false);
                    Cell(sub, AnyName(loss.Items[i].Id), TaxSubFont, DimColor, 0f, false); Flex(sub);
                    TaxOtherResources(sub, loss.Items[i].Resources, payTag);
                    TaxNumber(sub, AnySprite(payTag), "-" + Amount(loss.Items[i].Resources, payTag).ToString("N0"), TaxSubFont, TaxSubIcon, TextColor);
                    Gap(sub, TaxRightPad); detailRows.Add(sub.gameObject);
                }
                // When the resources fit in the header columns and there are items, the header
                // shows only payTag. Each other resource gets its own row here, with a dim "-"
                // where the paid amount would go.
                if (loss.Items.Count > 0 && !TaxResourcesInBreakdown(loss))
                {
                    foreach (string tag in TaxResourceList(loss))
                    {
                        if (tag == payTag) continue;
                        var resources = new Dictionary<string, int> { { tag, loss.Resources[tag] } };
                        var row = TaxSubRow(); Icon(row, AnySprite(tag), TaxSubIcon);
                        Cell(row, "x" + loss.Resources[tag].ToString("N0"), TaxSubFont, TextColor, 0f, false);
                        Cell(row, AnyName(tag), TaxSubFont, DimColor, 0f, false); Flex(row);
                        TaxOtherResources(row, resources, payTag);
                        TaxNumber(row, AnySprite(payTag), "-", TaxSubFont, TaxSubIcon, DimColor);
                        Gap(row, TaxRightPad); detailRows.Add(row.gameObject);
                    }
                }
                // Tag rows have no resources. Null makes TaxOtherResources emit only blank gaps,
                // which keeps the paid column aligned.
                foreach (KeyValuePair<string, int> tag in loss.Tags)
                {
                    var row = TaxSubRow(); Icon(row, AnySprite(tag.Key), TaxSubIcon);
                    Cell(row, "x" + tag.Value.ToString("N0"), TaxSubFont, TextColor, 0f, false);
                    Cell(row, AnyName(tag.Key), TaxSubFont, DimColor, 0f, false); Flex(row);
                    TaxOtherResources(row, null, payTag);
                    TaxNumber(row, AnySprite(payTag), "-", TaxSubFont, TaxSubIcon, DimColor);
                    Gap(row, TaxRightPad); detailRows.Add(row.gameObject);
                }
                // With more resources than slots, every resource, payTag included, gets its own
                // row, because the header then shows only the paid total.
                if (TaxResourcesInBreakdown(loss))
                {
                    foreach (string tag in TaxResourceList(loss))
                    {
                        var row = TaxSubRow(); Cell(row, AnyName(tag), TaxSubFont, DimColor, 0f, false); Flex(row);
                        TaxNumber(row, AnySprite(tag), "-" + loss.Resources[tag].ToString("N0"), TaxSubFont, TaxSubIcon, LoseColor);
                        Gap(row, TaxRightPad); detailRows.Add(row.gameObject);
                    }
                }
                TaxExpandable(head, marker, detailRows);
            }
        }
        /// <summary>
        /// Appends the summary numbers to a header row, in order: points, resources, cancelled
        /// sales, extra hits, rate text and the items' paid total. If none applies, a dim "-" is
        /// added.
        /// </summary>
        static void TaxHeadValues(RectTransform row, TaxLoss loss, string payTag, string effect)
        {
            // The child count before any values is compared at the end to detect that nothing was
            // added.
            int before = row.childCount;
            if (loss.Points != 0) TaxNumber(row, AnySprite(FixedCostTag), "+" + loss.Points.ToString("N0"), Font, IconSize, TextColor);
            if (TaxResourcesInBreakdown(loss))
            {
                int paid = Amount(loss.Resources, payTag);
                if (paid != 0) TaxNumber(row, AnySprite(payTag), "-" + paid.ToString("N0"), Font, IconSize, LoseColor);
            }
            else
            {
                // Without items, every resource is listed in TaxResourceList order. With items,
                // only payTag is listed, because the item rows carry the rest.
                foreach (string tag in TaxResourceList(loss))
                    if (loss.Items.Count <= 0 || tag == payTag) TaxNumber(row, AnySprite(tag), "-" + loss.Resources[tag].ToString("N0"), Font, IconSize, LoseColor);
            }
            if (loss.CancelledSales != 0) TaxNumber(row, null, "x" + loss.CancelledSales.ToString("N0"), Font, IconSize, LoseColor);
            if (loss.ExtraHits != 0)
            {
                Cell(row, StripRichText(Message("RequireMiningHit")), SmallFont, DimColor, 0f, false);
                TaxNumber(row, AnySprite(TaxHitItem), "+" + loss.ExtraHits.ToString("N0"), Font, IconSize, LoseColor);
            }
            if (!string.IsNullOrEmpty(loss.RateText))
                TaxNumber(row, effect == "SlowConveyor" ? AnySprite(TaxConveyorItem) : null, loss.RateText, Font, IconSize, LoseColor);
            if (loss.Items.Count > 0)
            {
                // Example: two items paying 3 and 5 of payTag give "-8".
                int paid = 0; for (int i = 0; i < loss.Items.Count; i++) paid += Amount(loss.Items[i].Resources, payTag);
                TaxNumber(row, AnySprite(payTag), "-" + paid.ToString("N0"), Font, IconSize, LoseColor);
            }
            if (row.childCount == before) TaxNumber(row, null, "-", Font, IconSize, DimColor);
        }
        /// <summary>
        /// Example: if TaxResourceSlots were 2, a loss with 3 resources would switch to one row per
        /// resource.
        /// </summary>
        static bool TaxResourcesInBreakdown(TaxLoss loss)
        {
            return loss.Resources.Count > TaxResourceSlots;
        }
        /// <summary>
        /// Orders the loss's resources: first those in TaxResourceOrder in that order, then the
        /// rest in dictionary order. No resource appears twice.
        /// </summary>
        static List<string> TaxResourceList(TaxLoss loss)
        {
            var list = new List<string>();
            for (int i = 0; i < TaxResourceOrder.Length; i++)
                if (loss.Resources.ContainsKey(TaxResourceOrder[i])) list.Add(TaxResourceOrder[i]);
            foreach (KeyValuePair<string, int> r in loss.Resources) if (!list.Contains(r.Key)) list.Add(r.Key);
            return list;
        }
        static RectTransform TaxSubRow()
        {
            // The 140-wide gap indents the detail rows past the header's marker and section
            // columns.
            var row = Row(_detail, 34); Gap(row, 140f);
            return row;
        }
        /// <summary>
        /// Fills exactly TaxResourceSlots columns with non-pay resources whose amount is not zero.
        /// Tags absent from TaxResourceOrder are never shown here. Each unused slot becomes a
        /// 154-wide gap, so the paid column stays in place.
        /// </summary>
        static void TaxOtherResources(RectTransform row, Dictionary<string, int> resources, string payTag)
        {
            int shown = 0;
            for (int i = 0; resources != null && i < TaxResourceOrder.Length && shown < TaxResourceSlots; i++)
            {
                string tag = TaxResourceOrder[i];
                if (tag == payTag) continue;
                int amount = Amount(resources, tag);
                if (amount != 0) { TaxNumber(row, AnySprite(tag), "-" + amount.ToString("N0"), TaxSubFont, TaxSubIcon, DimColor); shown++; }
            }
            for (int i = shown; i < TaxResourceSlots; i++) Gap(row, 154f);
        }
        static void TaxNumber(RectTransform row, Sprite sprite, string value, int font, int icon, Color color)
        {
            // The fixed TaxNumberWidth cell keeps numbers in the same column across rows. A null
            // sprite is still passed to Icon.
            Icon(row, sprite, icon); Cell(row, value, font, color, TaxNumberWidth, true);
        }
        static void TaxSeparator()
        {
            var separator = Row(_detail, 9);
            var line = Rect("Line", separator); var image = line.gameObject.AddComponent<Image>();
            // The faint line has raycastTarget off so it never takes clicks meant for the rows.
            image.color = new Color(1f, 1f, 1f, 0.12f); image.raycastTarget = false;
            var fit = line.gameObject.AddComponent<LayoutElement>();
            fit.flexibleWidth = 1f; fit.minHeight = 1f; fit.preferredHeight = 1f;
            Gap(separator, TaxRightPad);
        }
        /// <summary>
        /// Turns the header into a button that toggles its detail rows. It does nothing when the
        /// list is empty, which leaves the marker blank.
        /// </summary>
        static void TaxExpandable(RectTransform head, TextMeshProUGUI marker, List<GameObject> rows)
        {
            if (rows.Count == 0) return;
            marker.text = "-";
            // A fully transparent Image gives the button a graphic, so clicks anywhere on the
            // header row register.
            var image = head.gameObject.AddComponent<Image>();
            image.color = new Color(1f, 1f, 1f, 0f);
            var button = head.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None; button.targetGraphic = image;
            button.onClick.AddListener(() =>
            {
                // The state of the first row decides the new state for all rows, which keeps them
                // in step and the marker in agreement.
                bool show = !rows[0].activeSelf;
                for (int i = 0; i < rows.Count; i++) rows[i].SetActive(show);
                marker.text = show ? "-" : "+";
            });
        }
        /// <summary>
        /// Looks up the dialogue used as "&lt;effect&gt;Comment" for this patron and returns its
        /// icon name. A miss or any exception gives null, and callers then fall back to the plain
        /// patron face.
        /// </summary>
        internal static string TaxDialogueFaceName(string effect, int patron)
        {
            try
            {
                InGameDialogueDefinition definition;
                if (InGameDialogueMaster.TryGetByUsage(effect + "Comment", (Patron)patron, out definition) && definition != null)
                    return definition.UtageIconName;
            }
            catch (Exception) { }
            return null;
        }
        internal static Sprite FromLoadedCatalogs(string name)
        {
            Sprite sprite = null;
            // FindObjectsOfTypeAll also returns catalogs that are not in the active scene. The
            // first catalog holding the name wins.
            foreach (var catalog in Resources.FindObjectsOfTypeAll<UI.FaceIconCatalog>())
                if (catalog != null && catalog.TryGet(name, ref sprite) && sprite != null) return sprite;
            return null;
        }
        /// <summary>
        /// Pre-loads faces for every Patron value and every effect in TaxDialogueEffects. A face
        /// found here is removed from the misses, so a name that failed earlier can succeed. An
        /// exception ends the whole pass silently.
        /// </summary>
        internal static void CacheTaxFaces()
        {
            try
            {
                foreach (Patron patron in Enum.GetValues(typeof(Patron)))
                    for (int j = 0; j < TaxDialogueEffects.Length; j++)
                    {
                        string name = TaxDialogueFaceName(TaxDialogueEffects[j], (int)patron);
                        if (name == null) continue;
                        Sprite cached;
                        if (DialogueFaces.TryGetValue(name, out cached) && cached != null) continue;
                        var loaded = FromLoadedCatalogs(name);
                        if (loaded != null) { DialogueFaces[name] = loaded; DialogueFaceMisses.Remove(name); }
                    }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// The lookup order is cache, known misses, catalogs, any loaded sprite with exactly that
        /// name, then LargeSprite. A failure is recorded as a miss, so later slots skip these
        /// scans.
        /// </summary>
        static Sprite TaxDialogueFace(string effect, int patron)
        {
            string name = TaxDialogueFaceName(effect, patron);
            if (name == null) return TaxPatronSprite(patron);
            Sprite sprite;
            if (DialogueFaces.TryGetValue(name, out sprite) && sprite != null) return sprite;
            if (DialogueFaceMisses.Contains(name)) return TaxPatronSprite(patron);
            try
            {
                sprite = FromLoadedCatalogs(name);
                if (sprite == null) foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>()) if (s != null && s.name == name) { sprite = s; break; }
                if (sprite == null) sprite = LargeSprite(name);
            }
            catch (Exception) { sprite = null; }
            if (sprite != null) { DialogueFaces[name] = sprite; EconomyGraphPlugin.Log.LogInfo("[view] tax face " + name); return sprite; }
            DialogueFaceMisses.Add(name);
            EconomyGraphPlugin.Log.LogInfo("[view] tax face " + name + " is not loaded; using the plain face");
            return TaxPatronSprite(patron);
        }
        static Sprite TaxPatronSprite(int patron)
        {
            // An invalid patron value or a failing lookup yields null, which reaches Icon as no
            // sprite.
            try { return Patrons.GetFaceIcon((Patron)patron); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Stores beside the card the current catalog text of its pact, the language code and the
        /// variable values differing from the catalog. CardDescription needs these three to
        /// translate the saved text later. Without catalog text the card is left unchanged.
        /// </summary>
        internal static void AddRecastHints(JObject card)
        {
            string catalog = CatalogText(RunData.Str(card, "id"));
            if (catalog == null) return;
            card["catalog"] = catalog;
            card["lang"] = CurrentLanguage();
            card["vars"] = TakeVariables(RunData.Str(card, "id"), RunData.Str(card, "description") ?? "", catalog);
        }
        internal static string CurrentLanguage()
        {
            // An empty string when no locale can be read. It never equals a stored code, so
            // CardDescription would then try to recast.
            try { return LocalizationSettings.SelectedLocale.Identifier.Code; }
            catch (Exception) { return ""; }
        }
        /// <summary>
        /// Null for a null id, a failed snapshot or any exception.
        /// </summary>
        internal static string CatalogText(string pactID)
        {
            try
            {
                PactDisplaySnapshot snapshot;
                if (pactID != null && PactDisplayService.TryCreateCatalogSnapshot(pactID, out snapshot) && snapshot != null)
                    return snapshot.DescriptionText;
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Returns the saved description unless the card holds catalog text and a language that
        /// differs from the current one. In that case the saved text is recast from the old catalog
        /// text onto the new one and its variables are put back. Any failure falls back to the
        /// saved text.
        /// </summary>
        static string CardDescription(JObject card)
        {
            string saved = RunData.Str(card, "description") ?? "";
            string from = RunData.Str(card, "catalog");
            string lang = RunData.Str(card, "lang");
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(lang) || lang == CurrentLanguage()) return saved;
            string to = CatalogText(RunData.Str(card, "id"));
            if (string.IsNullOrEmpty(to)) return saved;
            try { return PutVariables(Recast(saved, from, to), card); }
            catch (Exception) { return saved; }
        }
        static string Lines(string text)
        {
            // Turns literal backslash-n sequences into real line breaks and null into an empty
            // string.
            return (text ?? "").Replace("\\n", "\n");
        }
        /// <summary>
        /// Turns a template into an anchored regex. The literal text is escaped, and each AnyTag
        /// match that is not skipped becomes a lazy capture group. The tag's group 2 name is
        /// appended to names in the same order, so group i+1 belongs to names[i]. Matches with
        /// group 1 or 3 set, or with a name in RichNames, stay literal. Without any capture the
        /// result is null.
        /// </summary>
        static Regex TemplatePattern(string template, List<string> names)
        {
            var pattern = new System.Text.StringBuilder("^");
            int start = 0;
            foreach (Match match in AnyTag.Matches(template))
            {
                if (match.Groups[1].Length > 0 || match.Groups[3].Length > 0 || RichNames.Contains(match.Groups[2].Value)) continue;
                pattern.Append(Regex.Escape(template.Substring(start, match.Index - start)));
                pattern.Append("(.*?)");
                names.Add(match.Groups[2].Value);
                start = match.Index + match.Length;
            }
            pattern.Append(Regex.Escape(template.Substring(start))).Append("$");
            // Singleline lets a capture span line breaks.
            return names.Count > 0 ? new Regex(pattern.ToString(), RegexOptions.Singleline) : null;
        }
        static string PactTemplate(string pactID)
        {
            try { return Lines(LocalizedTextGetter.GetPactData(pactID + "D")); }
            catch (Exception) { return null; }
        }
        static JObject TakeVariables(string pactID, string saved, string catalog)
        {
            var vars = new JObject();
            string template = PactTemplate(pactID);
            // A template equal to its own key means the getter found no text.
            if (string.IsNullOrEmpty(template) || template == pactID + "D") return vars;
            var names = new List<string>();
            var pattern = TemplatePattern(template, names);
            if (pattern == null) return vars;
            var fromSaved = pattern.Match(Lines(saved));
            var fromCatalog = pattern.Match(Lines(catalog));
            // Both texts must fit the same template so their groups can be compared position by
            // position.
            if (!fromSaved.Success || !fromCatalog.Success) return vars;
            for (int i = 0; i < names.Count; i++)
            {
                string value = fromSaved.Groups[i + 1].Value;
                // Only values that differ from the catalog are kept, which makes them specific to
                // the run. A name that repeats keeps its first value.
                if (value == fromCatalog.Groups[i + 1].Value || vars[names[i]] != null) continue;
                bool words = false;
                string plain = RichTag.Replace(value, "");
                for (int j = 0; j < plain.Length; j++)
                {
                    char letter = plain[j];
                    if (char.IsLetter(letter) && letter != 'x' && letter != 'X') { words = true; break; }
                }
                // After rich tags are stripped, a value is kept only if it has no letters other
                // than x or X. Example: "x12" or "+3" is kept, but "12 gold" is dropped because
                // its words belong to one language.
                if (!words && value.Length > 0) vars[names[i]] = value;
            }
            return vars;
        }
        /// <summary>
        /// Re-inserts the stored variables into text that fits the card's current template. Groups
        /// are replaced from last to first, so a replacement of a different length does not shift
        /// the indexes of groups not yet replaced. With no vars, no template or no match, the text
        /// is returned unchanged.
        /// </summary>
        static string PutVariables(string text, JObject card)
        {
            var vars = RunData.Obj(card, "vars");
            if (vars == null || vars.Count == 0) return text;
            string template = PactTemplate(RunData.Str(card, "id"));
            if (string.IsNullOrEmpty(template)) return text;
            var names = new List<string>();
            var pattern = TemplatePattern(template, names);
            if (pattern == null) return text;
            string lines = Lines(text);
            var match = pattern.Match(lines);
            if (!match.Success) return text;
            var result = new System.Text.StringBuilder(lines);
            for (int i = names.Count - 1; i >= 0; i--)
            {
                JToken value = vars[names[i]];
                if (value == null) continue;
                var group = match.Groups[i + 1];
                result.Remove(group.Index, group.Length).Insert(group.Index, (string)value);
            }
            return result.ToString();
        }
        internal static string Recast(string saved, string from, string to)
        {
            // Saved text identical to the old catalog text simply becomes the new catalog text.
            if (saved == from) return to;
            string[] savedLines = LineBreak.Split(saved);
            string[] fromLines = LineBreak.Split(from);
            string[] toLines = LineBreak.Split(to);
            // If the piece counts differ, the pieces cannot be paired, so the new catalog text is
            // used as it stands.
            if (savedLines.Length != fromLines.Length || fromLines.Length != toLines.Length) return to;
            var result = new System.Text.StringBuilder(to.Length + 16);
            for (int i = 0; i < toLines.Length; i++)
                result.Append(i % 2 == 1 || savedLines[i] == fromLines[i] ? toLines[i] : RecastLine(savedLines[i], fromLines[i], toLines[i]));
            return result.ToString();
        }
        static string RecastLine(string saved, string from, string to)
        {
            var savedValues = new List<string>();
            var fromValues = new List<string>();
            var toValues = new List<string>();
            if (Skeleton(saved, savedValues) != Skeleton(from, fromValues) || savedValues.Count != fromValues.Count) return to;
            Skeleton(to, toValues);
            var replace = new string[toValues.Count];
            bool same = fromValues.Count == toValues.Count;
            for (int i = 0; same && i < fromValues.Count; i++) same = fromValues[i] == toValues[i];
            if (same)
            {
                for (int i = 0; i < toValues.Count; i++) replace[i] = savedValues[i];
            }
            else
            {
                var byValue = new Dictionary<string, string>(StringComparer.Ordinal);
                var ambiguous = new HashSet<string>(StringComparer.Ordinal);
                var holes = new List<string>();
                for (int i = 0; i < fromValues.Count; i++)
                {
                    if (fromValues[i] == "-") { holes.Add(savedValues[i]); continue; }
                    string known;
                    // An old value that stood for two different saved values is ambiguous, so it
                    // stays as in the new text.
                    if (byValue.TryGetValue(fromValues[i], out known) && known != savedValues[i]) ambiguous.Add(fromValues[i]);
                    byValue[fromValues[i]] = savedValues[i];
                }
                int toHoles = 0;
                for (int i = 0; i < toValues.Count; i++) if (toValues[i] == "-") toHoles++;
                int hole = 0;
                for (int i = 0; i < toValues.Count; i++)
                {
                    // "-" holes are filled in order, and only when both lines have the same number
                    // of holes.
                    if (toValues[i] == "-") { replace[i] = toHoles == holes.Count ? holes[hole] : null; hole++; }
                    else { string found; replace[i] = !ambiguous.Contains(toValues[i]) && byValue.TryGetValue(toValues[i], out found) ? found : null; }
                }
            }
            int index = 0;
            // index walks the matches in the same order in which Skeleton collected toValues. A
            // null entry keeps the new text's own value.
            return Outside(to, text => NumberOrHole.Replace(text, m => replace[index++] ?? m.Value));
        }
        /// <summary>
        /// Applies change only to the text between RichTag matches and copies the tags unchanged,
        /// so values inside tags are never altered.
        /// </summary>
        static string Outside(string line, Func<string, string> change)
        {
            var result = new System.Text.StringBuilder(line.Length + 8);
            int start = 0;
            foreach (Match tag in RichTag.Matches(line))
            {
                if (tag.Index > start) result.Append(change(line.Substring(start, tag.Index - start)));
                result.Append(tag.Value);
                start = tag.Index + tag.Length;
            }
            if (start < line.Length) result.Append(change(line.Substring(start)));
            return result.ToString();
        }
        static string Skeleton(string line, List<string> values)
        {
            return Outside(line, text => NumberOrHole.Replace(text, m => { values.Add(m.Value); return "\u0001"; }));
        }
        /// <summary>
        /// Fills in translation data for saved cards and reports whether any card changed. Cards
        /// with catalog text in the current language but no vars get their vars first. Then the
        /// rest are stamped with the current catalog text, but only if enough descriptions already
        /// look like it.
        /// </summary>
        static bool FillCatalog(List<JObject> cards)
        {
            bool changed = false;
            string lang = CurrentLanguage();
            for (int i = 0; i < cards.Count; i++)
            {
                if (!RunData.Has(cards[i], "catalog") || RunData.Has(cards[i], "vars") || RunData.Str(cards[i], "lang") != lang) continue;
                cards[i]["vars"] = TakeVariables(RunData.Str(cards[i], "id"), RunData.Str(cards[i], "description") ?? "", RunData.Str(cards[i], "catalog"));
                changed = true;
            }
            int found = 0, matching = 0;
            var catalogs = new List<string>();
            for (int i = 0; i < cards.Count; i++)
            {
                // Cards that already hold catalog text get null here and are skipped below.
                string catalog = RunData.Has(cards[i], "catalog") ? null : CatalogText(RunData.Str(cards[i], "id"));
                catalogs.Add(catalog);
                if (catalog == null) continue;
                found++;
                string description = RunData.Str(cards[i], "description") ?? "";
                if (Skeleton(description, new List<string>()) == Skeleton(catalog, new List<string>())) matching++;
            }
            // Needs at least half the found catalogs to share a skeleton with the saved
            // description. Example: 4 found with 2 matching continues, while 1 matching stops.
            if (found == 0 || matching * 2 < found) return changed;
            string current = CurrentLanguage();
            for (int i = 0; i < cards.Count; i++)
            {
                if (catalogs[i] == null) continue;
                cards[i]["catalog"] = catalogs[i];
                cards[i]["lang"] = current;
                cards[i]["vars"] = TakeVariables(RunData.Str(cards[i], "id"), RunData.Str(cards[i], "description") ?? "", catalogs[i]);
            }
            return true;
        }
        static string HiddenPath()
        {
            // The list lives in the run copy directory as hidden.txt.
            return Path.Combine(RunData.CopyDirectory(), "hidden.txt");
        }
        static bool IsHidden(RunSummary run)
        {
            // The set is loaded once. Names are compared case-insensitively, and blank lines are
            // ignored. A read failure is logged and leaves an empty set.
            if (_hidden == null)
            {
                _hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(HiddenPath()))
                        foreach (string line in File.ReadAllLines(HiddenPath()))
                            if (line.Trim().Length > 0) _hidden.Add(line.Trim());
                }
                catch (Exception e) { EconomyGraphPlugin.Log.LogWarning("[view] cannot read the hidden list: " + e.Message); }
            }
            // Only the file name of the run path is compared, so the same file name in any folder
            // counts as hidden.
            return _hidden.Contains(Path.GetFileName(run.Path));
        }
        static void SetHidden(RunSummary run, bool hidden)
        {
            // Loads the set first, so the rewrite below keeps the entries already in the file.
            IsHidden(run);
            string name = Path.GetFileName(run.Path);
            if (hidden) _hidden.Add(name);
            else _hidden.Remove(name);
            try
            {
                Directory.CreateDirectory(RunData.CopyDirectory());
                // The whole set is rewritten each time, after making sure the directory exists.
                File.WriteAllLines(HiddenPath(), new List<string>(_hidden).ToArray());
            }
            catch (Exception e) { EconomyGraphPlugin.Log.LogWarning("[view] cannot save the hidden list: " + e.Message); }
        }
        static bool HasPatrons(RunSummary run)
        {
            // An empty filter passes every run. Otherwise the run must contain every filtered
            // patron, and a run with no patron list fails.
            if (_patronFilter.Count == 0) return true;
            foreach (string patron in _patronFilter)
                if (run.Patrons == null || Array.IndexOf(run.Patrons, patron) < 0) return false;
            return true;
        }
    }
}
