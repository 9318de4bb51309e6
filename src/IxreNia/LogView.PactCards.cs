/*
 * Builds the pact cards of a run's detail view and holds the helpers that find card art and the
 * map's portal numbers. BuildPactCards reads acquisition contexts and pact history from the run
 * JSON and loads the card list from the run's ".pacts.json" file. When FillCatalog returns true,
 * it writes the cards back to that file. It pairs each history entry with a card, measures the
 * tallest description, and lays out cards five to a row. Each card is tinted by rarity and shows a
 * title, art, a patron icon, optional effect text and a footer. Art comes from the game catalogue
 * through caches, and two pact ids can have it redrawn by the plugin found under EyeDropsGuid.
 * ResetMapFor records each portal's first demand goal and a growth factor, and PortalCompletions
 * uses them to work back how often the portal was completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace IxreNia
{
    internal static partial class LogView
    {
        static void BuildPactCards()
        {
            // Keyed by acquisitionOrder, so the footer can find the context of each history entry;
            // a later context with the same order replaces an earlier one.
            var contexts = new Dictionary<long, JObject>();
            foreach (var context in Objects(_json, "pactAcquisitionContexts"))
                contexts[RunData.Long(context, "acquisitionOrder")] = context;

            // FindRunFile may give null, in which case LoadObjects returns an empty list and
            // nothing is written back.
            string path = EconomyGraphPlugin.FindRunFile(_run, ".pacts.json");
            var cards = LoadObjects(path);
            try
            {
                // The null check comes first, so FillCatalog is only called when there is a file
                // to write to.
                if (path != null && FillCatalog(cards))
                {
                    var array = new JArray();
                    for (int i = 0; i < cards.Count; i++) array.Add(cards[i]);
                    // The cards are saved as compact JSON in UTF-8 with no byte order mark. A
                    // failed write is only logged, and the cards in memory are still used below.
                    File.WriteAllText(path, array.ToString(Formatting.None), new UTF8Encoding(false));
                    EconomyGraphPlugin.Log.LogInfo("[view] added the catalog text to " + Path.GetFileName(path));
                }
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot add the catalog text: " + ex.Message);
            }

            // One flag per card, so two history entries with the same pactId claim two different
            // cards rather than sharing one.
            var matched = new bool[cards.Count];
            // Effect text needs both the setting and at least one card; with no cards the button
            // is also drawn unusable.
            bool showEffects = EconomyGraphPlugin.ShowPactEffects.Value && cards.Count > 0;
            var head = Row(_detail, 38);
            EffectButton(head, cards.Count > 0);

            // each taken pact gets the first card of the same id that no earlier one took
            var history = Objects(_json, "pactHistory");
            // An entry keeps a null card when no unclaimed card with its id is left. For example,
            // history [A, A] against cards [A, B] gives card 0 and then null.
            var cardOf = new JObject[history.Count];
            for (int h = 0; h < history.Count; h++)
            {
                string pactId = RunData.Str(history[h], "pactId");
                for (int c = 0; c < cards.Count; c++)
                {
                    if (!matched[c] && RunData.Str(cards[c], "id") == pactId)
                    {
                        matched[c] = true;
                        cardOf[h] = cards[c];
                        break;
                    }
                }
            }

            // the text box is as tall as the longest description, the same on every card
            float textHeight = 0f;
            if (showEffects)
            {
                // The probe uses the same size and wrapping as the effect text, so its measured
                // heights match what the cards will show. Because it ignores layout, it does not
                // push the header row, and it is destroyed once measuring is done.
                var probe = NewText(head, "", 15, TextColor);
                probe.richText = true;
                probe.textWrappingMode = TextWrappingModes.Normal;
                probe.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                for (int p = 0; p < cardOf.Length; p++)
                {
                    string text = cardOf[p] != null ? CardDescription(cardOf[p]) : null;
                    if (!string.IsNullOrEmpty(text))
                        textHeight = Mathf.Max(textHeight, probe.GetPreferredValues(text, PlateTextWidth, 0f).y);
                }
                UnityEngine.Object.Destroy(probe.gameObject);
                // The extra 12 covers the 6-pixel top and bottom insets of the effect text. For
                // example, a measured 73.4 becomes 74 + 12 = 86.
                textHeight = Mathf.Ceil(textHeight) + 12f;
            }

            // With textHeight 86, each card is 252 + 86 = 338 tall; without effects it is a fixed
            // 248.
            float cardHeight = showEffects ? 252f + textHeight : 248f;
            RectTransform row = null;
            for (int n = 0; n < history.Count; n++)
            {
                // A new row starts at n = 0, 5, 10 and so on, so row is set before its first use.
                // Each row is 8 pixels taller than the cards.
                if (n % 5 == 0) row = Row(_detail, (int)cardHeight + 8);
                var entry = history[n];
                string id = RunData.Str(entry, "pactId");
                var card = cardOf[n];
                string name = PactName(id);
                string description = "";
                // This grey, the PactName name and no patron icon stay in place when the catalogue
                // snapshot cannot be made.
                Color rarity = new Color(0.49f, 0.49f, 0.49f, 1f);
                Sprite patronIcon = null;
                // Any exception from the catalogue lookup is swallowed, so one bad pact keeps its
                // defaults and does not stop the other cards.
                try
                {
                    Pact.PactDisplaySnapshot snapshot;
                    if (id != null && Pact.PactDisplayService.TryCreateCatalogSnapshot(id, out snapshot) && snapshot != null)
                    {
                        if (!string.IsNullOrEmpty(snapshot.NameText)) name = StripRichText(snapshot.NameText);
                        rarity = Pact.PactDisplayService.GetBackgroundColor(snapshot.Rarity);
                        // Alpha is forced to 1, so the tint below never comes out translucent.
                        rarity.a = 1f;
                        patronIcon = BaseSystem.Patrons.GetFaceIcon(snapshot.Patron);
                    }
                }
                catch (Exception) { }
                if (card != null) description = CardDescription(card);

                var plate = Rect("Pact", row);
                var plateLayout = plate.gameObject.AddComponent<LayoutElement>();
                plateLayout.minWidth = 336f;
                plateLayout.preferredWidth = 336f;
                plateLayout.flexibleWidth = 0f;
                plateLayout.minHeight = cardHeight;
                plateLayout.preferredHeight = cardHeight;
                var mesh = plate.gameObject.AddComponent<MapMesh>();
                mesh.raycastTarget = false;
                // The outer quad is the border, and the inner quad is inset 3 pixels on each side
                // (336 - 6 = 330). Both are the rarity colour scaled by fixed channel weights.
                mesh.Quad(0f, 0f, 336f, cardHeight, Tint(rarity, 140, 101, 57));
                mesh.Quad(3f, 3f, 330f, cardHeight - 6f, Tint(rarity, 35, 29, 22));
                var stack = plate.gameObject.AddComponent<VerticalLayoutGroup>();
                stack.padding = new RectOffset(12, 12, 8, 8);
                stack.spacing = 4f;
                stack.childControlWidth = true;
                stack.childControlHeight = true;
                stack.childForceExpandWidth = false;
                stack.childForceExpandHeight = false;
                stack.childAlignment = TextAnchor.UpperCenter;

                var title = CardText(plate, name, 21, TextColor, 46f);
                title.fontStyle = FontStyles.Bold;
                title.alignment = TextAlignmentOptions.Center;
                title.textWrappingMode = TextWrappingModes.Normal;
                // The 52-pixel side margins plus the 12-pixel padding keep the title clear of the
                // 54-pixel patron icon, which reaches 60 pixels from the left edge. Equal margins
                // keep the title centred.
                title.margin = new Vector4(52f, 0f, 52f, 0f);
                // A long name shrinks from 21 down to 11 points to fit the fixed 46-pixel title
                // height.
                title.enableAutoSizing = true;
                title.fontSizeMax = 21f;
                title.fontSizeMin = 11f;

                ArtFrame(plate, PactSprite(_run, id));

                if (patronIcon != null)
                {
                    var patron = Rect("Patron", plate);
                    // Ignoring layout takes the icon out of the vertical stack, so it sits over
                    // the top-left corner and does not shift the title or art.
                    patron.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    patron.anchorMin = new Vector2(0f, 1f);
                    patron.anchorMax = new Vector2(0f, 1f);
                    patron.pivot = new Vector2(0f, 1f);
                    patron.anchoredPosition = new Vector2(6f, -6f);
                    patron.sizeDelta = new Vector2(54f, 54f);
                    var icon = patron.gameObject.AddComponent<Image>();
                    icon.sprite = patronIcon;
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                }

                if (showEffects)
                {
                    // Every text box gets the same measured height, so all cards in the view line
                    // up.
                    var box = Rect("Text", plate);
                    var boxLayout = box.gameObject.AddComponent<LayoutElement>();
                    boxLayout.preferredWidth = ArtWidth;
                    boxLayout.minHeight = textHeight;
                    boxLayout.preferredHeight = textHeight;
                    var back = box.gameObject.AddComponent<Image>();
                    back.color = Utility.LWFApp.LWFColors.BLACK_COLOR;
                    back.raycastTarget = false;
                    var effect = NewText(box, description, 15, TextColor);
                    Stretch(effect.rectTransform);
                    effect.rectTransform.offsetMin = new Vector2(8f, 6f);
                    effect.rectTransform.offsetMax = new Vector2(-8f, -6f);
                    // Overflow mode never cuts text off; the height was measured beforehand to fit
                    // the longest description.
                    effect.overflowMode = TextOverflowModes.Overflow;
                    effect.richText = true;
                    effect.alignment = TextAlignmentOptions.TopLeft;
                    effect.textWrappingMode = TextWrappingModes.Normal;
                }

                var footer = Row(plate, 26);
                footer.GetComponent<LayoutElement>().preferredWidth = ArtWidth;
                JObject source;
                // source stays null when no context has this entry's acquisitionOrder.
                contexts.TryGetValue(RunData.Long(entry, "acquisitionOrder"), out source);
                Cell(footer, PactSource(entry, source), 15, HeadColor, -1f, false);
                Cell(footer, Time(entry, "acquiredAtElapsedGameplaySeconds"), 15, HeadColor, 60f, true);
            }
        }

        /// <summary>The black frame of a card's picture, with the picture centred and never scaled up.</summary>
        static void ArtFrame(RectTransform card, Sprite sprite)
        {
            var frame = Rect("Art", card);
            var layout = frame.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = ArtWidth;
            layout.preferredWidth = ArtWidth;
            layout.minHeight = ArtHeight;
            layout.preferredHeight = ArtHeight;
            var back = frame.gameObject.AddComponent<Image>();
            back.color = Utility.LWFApp.LWFColors.BLACK_COLOR;
            back.raycastTarget = false;
            if (sprite == null) return;
            Vector2 size = sprite.rect.size;
            // The picture is fitted inside a 304 by 134 area and never enlarged. A 608×134 sprite
            // gives fit = min(0.5, 1) = 0.5 and is drawn at 304×67. A 100×100 sprite gives fit
            // 1.34, which is capped at 1, so it stays 100×100.
            float fit = Mathf.Min(304f / size.x, 134f / size.y);
            float scale = Mathf.Min(1f, fit);
            var art = Rect("Sprite", frame);
            art.anchorMin = new Vector2(0.5f, 0.5f);
            art.anchorMax = new Vector2(0.5f, 0.5f);
            art.sizeDelta = size * scale;
            var image = art.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Checking resource locations first returns null for an address with no sprite, instead of
        /// starting a load that would fail. Both calls block until done, and any exception also
        /// gives null.
        /// </summary>
        static Sprite LargeSprite(string address)
        {
            try
            {
                if (Addressables.LoadResourceLocationsAsync(address, typeof(Sprite)).WaitForCompletion().Count == 0) return null;
                return Addressables.LoadAssetAsync<Sprite>(address).WaitForCompletion();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each colour channel, from 0 to 1, is multiplied by a weight and truncated to a byte. For
        /// example, 0.49 × 140 = 68.6 becomes 68. Alpha is always opaque.
        /// </summary>
        static Color32 Tint(Color color, int r, int g, int b)
        {
            return new Color32((byte)(color.r * r), (byte)(color.g * g), (byte)(color.b * b), 255);
        }

        /// <summary>
        /// Array elements that are not objects are skipped, and a null path gives an empty list.
        /// </summary>
        static List<JObject> LoadObjects(string path)
        {
            var objects = new List<JObject>();
            if (path == null) return objects;
            try
            {
                foreach (var token in JArray.Parse(File.ReadAllText(path)))
                {
                    var item = token as JObject;
                    if (item != null) objects.Add(item);
                }
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot read " + Path.GetFileName(path) + ": " + ex.Message);
                // A file that fails partway yields no objects at all, never a partial list.
                objects.Clear();
            }
            return objects;
        }

        /// <summary>The button that shows or hides the text of the pacts.</summary>
        static void EffectButton(RectTransform row, bool usable)
        {
            // The icon looks lit only when the button is usable and the setting is on. Otherwise
            // its lines are faint white, and fainter still when it is unusable.
            bool on = usable && EconomyGraphPlugin.ShowPactEffects.Value;
            var button = Rect("Effects", row);
            var layout = button.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 30f;
            layout.preferredWidth = 30f;
            layout.minHeight = 30f;
            layout.preferredHeight = 30f;
            var mesh = button.gameObject.AddComponent<MapMesh>();
            Color32 lines = on ? (Color32)TextColor : new Color32(255, 255, 255, usable ? (byte)90 : (byte)36);
            mesh.Quad(0f, 0f, 30f, 30f, new Color32(255, 255, 255, on ? (byte)40 : (byte)12));
            // Three bars, the last one shorter, are drawn as the button's icon.
            mesh.Quad(5f, 7f, 20f, 3f, lines);
            mesh.Quad(5f, 14f, 20f, 3f, lines);
            mesh.Quad(5f, 21f, 13f, 3f, lines);
            // An unusable button is still drawn but gets no Button component, so clicks do
            // nothing.
            if (!usable) return;
            var click = button.gameObject.AddComponent<Button>();
            click.transition = Selectable.Transition.None;
            click.targetGraphic = mesh;
            click.onClick.AddListener(() =>
            {
                // The click flips the saved setting and then calls ApplyTab.
                EconomyGraphPlugin.ShowPactEffects.Value = !EconomyGraphPlugin.ShowPactEffects.Value;
                ApplyTab();
            });
        }

        /// <summary>
        /// Gives a text element the art's width and a fixed height, so the vertical stack sizes it
        /// the same on every card.
        /// </summary>
        static TextMeshProUGUI CardText(RectTransform card, string value, int size, Color color, float height)
        {
            var text = NewText(card, value, size, color);
            var layout = text.gameObject.AddComponent<LayoutElement>();
            layout.preferredWidth = ArtWidth;
            layout.minHeight = height;
            layout.preferredHeight = height;
            return text;
        }

        /// <summary>
        /// A trade reward is labelled with the TradePact name. Any other source shows the Repayment
        /// message and the repayment count at acquisition; a count of 3 gives that message followed
        /// by " 3".
        /// </summary>
        static string PactSource(JObject pact, JObject context)
        {
            string type = RunData.Str(context, "sourceType");
            if (type == "TradeReward") return ObjectName("TradePact");
            var last = RunData.Long(pact, "acquiredAfterRepaymentCount");
            return Message("Repayment") + " " + last;
        }

        /// <summary>
        /// Descriptions are cached per run path and built from the first card with each id; a
        /// missing description is stored as "". Once 300 runs are cached, the whole cache is
        /// cleared before adding the next. An id not in the file gives null.
        /// </summary>
        static string PactText(RunSummary run, string id)
        {
            Dictionary<string, string> texts;
            if (!PactTexts.TryGetValue(run.Path, out texts))
            {
                if (PactTexts.Count >= 300) PactTexts.Clear();
                texts = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var card in LoadObjects(EconomyGraphPlugin.FindRunFile(run, ".pacts.json")))
                {
                    var cardId = RunData.Str(card, "id");
                    if (cardId != null && !texts.ContainsKey(cardId)) texts[cardId] = RunData.Str(card, "description") ?? "";
                }
                PactTexts[run.Path] = texts;
            }
            string text;
            return texts.TryGetValue(id, out text) ? text : null;
        }

        static Sprite PactSprite(RunSummary run, string id)
        {
            var catalogSprite = PactSprite(id);
            // Only these two pact ids get a redraw; every other id keeps its catalogue picture
            // unchanged.
            string maker = id == "SponsorFamLotteryPact" ? "CoinTossIcon" : id == "BuyFams" ? "FakeIdIcon" : null;
            if (catalogSprite == null || run == null || maker == null) return catalogSprite;
            try
            {
                var fams = new List<Fams.EditIfFamAdd.FamType>();
                var text = PactText(run, id);
                // Familiar types are taken from group 1 of each SummonLink match in the pact text.
                // Only keys found in CATALYST_FAM count, and each type is listed once.
                if (!string.IsNullOrEmpty(text))
                    foreach (Match link in SummonLink.Matches(text))
                    {
                        Fams.EditIfFamAdd.FamType type;
                        if (Fams.FamTypes.CATALYST_FAM.TryGetValue(link.Groups[1].Value, out type) && !fams.Contains(type))
                            fams.Add(type);
                    }
                // With no linked familiars, the run's patrons decide the candidates. Patron names
                // that do not parse as the enum are skipped.
                if (fams.Count == 0 && run.Patrons != null)
                {
                    var patrons = new List<BaseSystem.Patron>();
                    for (int i = 0; i < run.Patrons.Length; i++)
                        try { patrons.Add((BaseSystem.Patron)Enum.Parse(typeof(BaseSystem.Patron), run.Patrons[i])); } catch (Exception) { }
                    // BuyFams draws from the non-sponsor familiars, and the lottery pact from the
                    // sponsor familiars.
                    fams.AddRange(id == "BuyFams"
                        ? Pact.Pacts.GetItemPacts.CharacterFamRewards.GetNonSponsorFams(patrons)
                        : Pact.Pacts.GetItemPacts.CharacterFamRewards.GetSponsorFams(patrons));
                }
                if (fams.Count == 0)
                {
                    PactArtNote(run.Path + "/" + id, id + ": no candidate familiars for run #" + run.Sequence);
                    return catalogSprite;
                }
                // The cache key is the id plus each familiar's enum number in list order, e.g.
                // "BuyFams:3:7", so a different set or order is redrawn separately.
                string key = id;
                for (int i = 0; i < fams.Count; i++) key += ":" + (int)fams[i];
                Sprite redrawn;
                // A cached null means an earlier attempt did not redraw, and the catalogue picture
                // is used.
                if (RedrawnPacts.TryGetValue(key, out redrawn)) return redrawn ?? catalogSprite;
                redrawn = null;
                var plugin = EconomyGraphPlugin.FindPlugin(EyeDropsGuid);
                // Looping over one candidate lets each break below end the attempt with redrawn
                // still null.
                foreach (var candidate in new[] { plugin })
                {
                    if (candidate == null || !candidate.enabled) continue;
                    var type = candidate.GetType();
                    // the mod shows nothing at all if either of these two has
                    // been switched to off, and the picture is then left as it was
                    string switched = maker == "CoinTossIcon" ? "CoinToss" : "FakeEmployeeId";
                    if (!EyeDropsOn(type, "Enabled") || !EyeDropsOn(type, switched)) break;
                    // The maker type is looked up by name in that plugin's assembly, and its
                    // static Make is called with the catalogue sprite and the familiar list; a
                    // result that is not a Sprite counts as no redraw.
                    var makerType = type.Assembly.GetType("LwfEyeDrops." + maker);
                    var make = makerType != null ? makerType.GetMethod("Make", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic) : null;
                    if (make == null) break;
                    redrawn = make.Invoke(null, new object[] { catalogSprite, fams }) as Sprite;
                    break;
                }
                RedrawnPacts[key] = redrawn; // not redone against a mod that isn't there, every time a run is shown
                // The note is logged once per key and says whether the plugin was missing, redrew
                // the art or left it alone.
                PactArtNote(key, key + ": Eye Drops " + (plugin == null ? "not found" : redrawn != null ? "redrew it" : "left it as is"));
                return redrawn ?? catalogSprite;
            }
            catch (Exception ex)
            {
                EconomyGraphPlugin.Log.LogWarning("[view] cannot redraw the pact art of " + id + ": " + ex.Message);
                return catalogSprite;
            }
        }

        static void PactArtNote(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so each message is logged only
            // once per key.
            if (!PactArtNoted.Add(key)) return;
            EconomyGraphPlugin.Log.LogInfo("[view] pact art " + message);
        }

        /// <summary>Whether one of Eye Drops' own switches is on, carried as the option it is to it.</summary>
        static bool EyeDropsOn(Type plugin, string name)
        {
            // The switch is read from a static field holding a ConfigEntry<bool>. A missing field,
            // or a field of another type, counts as off.
            var field = plugin.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            var entry = field != null ? field.GetValue(null) as BepInEx.Configuration.ConfigEntry<bool> : null;
            return entry != null && entry.Value;
        }

        /// <summary>The picture of a pact as the game's catalogue names it, kept once looked up.</summary>
        static Sprite PactSprite(string id)
        {
            // Results are cached per id, including null, so a failed lookup is not tried again.
            if (id == null) return null;
            Sprite sprite;
            if (PactSprites.TryGetValue(id, out sprite)) return sprite;
            try
            {
                Pact.MasterData.PactPropertyDefinition property;
                // The sprite address is tried in order as a familiar face, then an item's large
                // sprite, then a tag's large sprite, then loaded directly. Each of the first three
                // falls back to the smaller catalogue sprite.
                if (Pact.MasterData.PactMaster.IsInitialized && Pact.MasterData.PactMaster.TryGetProperty(id, out property) && !string.IsNullOrEmpty(property.SpriteAddress))
                {
                    string address = property.SpriteAddress;
                    Fams.EditIfFamAdd.FamType fam;
                    if (Fams.FamTypes.CATALYST_FAM.TryGetValue(address, out fam))
                        sprite = Fams.FamTypes.GetFaceIcon(fam) ?? Items.ItemParamGetter.GetSprite(address);
                    else if (Items.ItemParamGetter.HasItem(address))
                        sprite = LargeSprite(Items.ItemParamGetter.GetLargeSpriteAddress(address)) ?? Items.ItemParamGetter.GetSprite(address);
                    else if (Items.Tag.TagParamGetter.HasTag(address))
                        sprite = LargeSprite(Items.Tag.TagParamGetter.GetLargeSpriteAddress(address)) ?? Items.Tag.TagParamGetter.GetSprite(address);
                    else
                        sprite = Addressables.LoadAssetAsync<Sprite>(address).WaitForCompletion();
                }
            }
            catch (Exception)
            {
                sprite = null;
            }
            PactSprites[id] = sprite;
            return sprite;
        }

        /// <summary>
        /// Clears the map of the run shown before and reads, for each portal,
        /// the goal of its first demand when it first spawned.
        /// </summary>
        static void ResetMapFor(JObject json)
        {
            // Map state from the run shown before is cleared before the new run is read.
            _mapContent = null;
            _mapScale = 0f;
            PortalSpawnGoals.Clear();
            // Growth factor 3 is the default and stays when the difficulty id is missing or does
            // not parse.
            _portalMultiplier = 3;
            if (json == null) return;
            try
            {
                var difficulty = (GameState.Difficulty)Enum.Parse(typeof(GameState.Difficulty), RunData.Str(json, "difficultyId"));
                // A difficulty whose enum value is below 10 uses factor 2.
                _portalMultiplier = (int)difficulty < 10 ? 2 : 3;
            }
            catch (Exception) { }
            foreach (var instance in Objects(json, "uniqueObjectInstances"))
            {
                string objectId = RunData.Str(instance, "objectId");
                if (objectId == null) continue;
                foreach (var demand in Objects(instance, "demands"))
                {
                    // Only the first demand of each instance is read; the break below leaves the
                    // loop after it.
                    int goal = (int)RunData.Long(demand, "goalCount");
                    int known;
                    // The smallest positive goal is kept per objectId across repeated instances;
                    // goals 20 and then 10 leave 10 stored.
                    if (goal > 0 && !(PortalSpawnGoals.TryGetValue(objectId, out known) && goal >= known))
                        PortalSpawnGoals[objectId] = goal;
                    break;
                }
            }
        }

        /// <summary>How many times a portal has been completed, worked out from how far its goal has grown, or -1.</summary>
        static int PortalCompletions(MapObj o)
        {
            // Only quest portals that have demands and a recorded positive spawn goal give an
            // answer; everything else gives -1.
            if (o.Kind != "QuestPortalObject" || o.Demands.Count == 0) return -1;
            int spawnGoal;
            if (!PortalSpawnGoals.TryGetValue(o.Id, out spawnGoal) || spawnGoal <= 0) return -1;
            int goal = o.Demands[0].Goal;
            // A goal below the spawn goal cannot come from growth, so -1 is returned.
            if (goal < spawnGoal) return -1;
            // This counts how many times the goal was multiplied by the factor. With spawn 10,
            // goal 90 and factor 3, log 9 / log 3 = 2; a goal equal to the spawn goal gives 0.
            return Mathf.RoundToInt(Mathf.Log((float)goal / spawnGoal) / Mathf.Log(_portalMultiplier));
        }
    }
}
