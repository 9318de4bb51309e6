/*
 * Builds the map's two toolbar buttons and the info panel for a selected map object, plus the
 * name, icon, colour and tax-file helpers those panels draw on. Controls are drawn as MapMesh
 * quads. Each button's click changes shared map state or a config value and then calls BuildMap.
 * BuildInfo empties the box and appends rows in a fixed order, handing recipes, rates, demands and
 * trade rewards to the Info* helpers. The localized name and sprite lookups catch failures and
 * return a fallback or null. TaxEffect keeps a slot-to-effect table in _taxSlots, keyed by the run
 * path in _taxSlotsFor. LoadTaxes parses a run's tab-separated tax file into TaxLoss records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Items.Craft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using Utility.Localization;

namespace IxreNia
{
    internal static partial class LogView
    {
        /// <summary>
        /// Adds a 30x30 button: a faint square with four L-shaped corner brackets. A click clears
        /// _mapContent and sets _mapScale to 0 before BuildMap, so the rebuild starts from those
        /// cleared values rather than the current ones.
        /// </summary>
        private static void FitButton(RectTransform row)
        {
            RectTransform fit = Rect("Fit", row);
            LayoutElement layout = fit.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 30f;
            layout.preferredWidth = 30f;
            layout.minHeight = 30f;
            layout.preferredHeight = 30f;
            MapMesh mesh = fit.gameObject.AddComponent<MapMesh>();
            Color32 color = TextColor;
            mesh.Quad(0f, 0f, 30f, 30f, new Color32(255, 255, 255, 12));
            // four corner brackets
            float[] cornerXs = { 4f, 18f };
            float[] cornerYs = { 4f, 18f };
            for (int cx = 0; cx < 2; cx++)
            {
                for (int cy = 0; cy < 2; cy++)
                {
                    float cornerx = cornerXs[cx];
                    float cornery = cornerYs[cy];
                    mesh.Quad(cornerx, cy == 0 ? cornery : cornery + 6f, 8f, 2f, color);
                    mesh.Quad(cx == 0 ? cornerx : cornerx + 6f, cornery, 2f, 8f, color);
                }
            }
            // The mesh is the button's target graphic, and with no transition the face does not
            // change on hover or press.
            Button button = fit.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            button.onClick.AddListener(delegate
            {
                _mapContent = null;
                _mapScale = 0f;
                BuildMap();
            });
        }
        /// <summary>
        /// Adds a 3x3-grid button whose brightness shows ShowGrid as read at build time. A click
        /// flips the config value and rebuilds the map. This button's colours are fixed when it is
        /// built, so its look follows the new value only once it is built again.
        /// </summary>
        private static void GridButton(RectTransform row)
        {
            bool on = EconomyGraphPlugin.ShowGrid.Value;
            RectTransform holder = Rect("Grid", row);
            LayoutElement layout = holder.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 30f;
            layout.preferredWidth = 30f;
            layout.minHeight = 30f;
            layout.preferredHeight = 30f;
            MapMesh mesh = holder.gameObject.AddComponent<MapMesh>();
            Color32 color = on ? (Color32)TextColor : new Color32(255, 255, 255, 70);
            mesh.Quad(0f, 0f, 30f, 30f, new Color32(255, 255, 255, on ? (byte)40 : (byte)12));
            // A 2-wide frame inset by 3 covers 3..27. The inner lines at 10..12 and 18..20 split
            // it into three cells each way.
            mesh.Frame(3f, 3f, 24f, 24f, 2f, color);
            mesh.Quad(10f, 3f, 2f, 24f, color);
            mesh.Quad(18f, 3f, 2f, 24f, color);
            mesh.Quad(3f, 10f, 24f, 2f, color);
            mesh.Quad(3f, 18f, 24f, 2f, color);
            Button button = holder.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = mesh;
            button.onClick.AddListener(delegate
            {
                EconomyGraphPlugin.ShowGrid.Value = !EconomyGraphPlugin.ShowGrid.Value;
                BuildMap();
            });
        }
        /// <summary>
        /// Creates a child stretched over the content with a graphic of type T. Raycasts are off,
        /// so a layer stacked on top does not catch clicks meant for what lies beneath it.
        /// </summary>
        private static T Layer<T>(string name, RectTransform content) where T : MaskableGraphic
        {
            RectTransform t = Rect(name, content);
            Stretch(t);
            T g = t.gameObject.AddComponent<T>();
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// Shorthand for an icon with no rotation and no flip.
        /// </summary>
        private static void MapIcon(RectTransform parent, Sprite sprite, float x, float y, float size)
        {
            MapIcon(parent, sprite, x, y, size, 0f);
        }
        /// <summary>
        /// Shorthand for a rotated icon that is not mirrored.
        /// </summary>
        private static void MapIcon(RectTransform parent, Sprite sprite, float x, float y,
            float size, float angle)
        {
            MapIcon(parent, sprite, x, y, size, angle, false);
        }
        /// <summary>
        /// Takes x,y as the icon's top-left offset from the parent's top-left, measured downward,
        /// and converts it to a centred pivot. For example x=10, y=20, size=16 gives
        /// anchoredPosition (18,-28), so rotation and mirroring happen about the icon's centre.
        /// </summary>
        private static void MapIcon(RectTransform parent, Sprite sprite, float x, float y,
            float size, float angle, bool flip)
        {
            RectTransform t = Rect("Icon", parent);
            t.anchorMin = new Vector2(0f, 1f);
            t.anchorMax = new Vector2(0f, 1f);
            t.pivot = new Vector2(0.5f, 0.5f);
            t.anchoredPosition = new Vector2(x + size / 2f, -y - size / 2f);
            t.sizeDelta = new Vector2(size, size);
            // Rotation and mirroring are set only when asked for. A zero angle leaves
            // localEulerAngles as they are.
            if (angle != 0f)
            {
                t.localEulerAngles = new Vector3(0f, 0f, angle);
            }
            if (flip)
            {
                // A negative x scale mirrors the icon left to right around its centre pivot.
                t.localScale = new Vector3(-1f, 1f, 1f);
            }
            Image img = t.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // preserveAspect keeps a non-square sprite undistorted inside the square rect. The
            // icon takes no raycasts, so it never blocks clicks on the map.
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // the selected object: localized name and who it serves, what it makes/
        // consumes/sells with the recorded rates (result over /sec), enchants
        // applied, transport speed of a carrier, the text of a demand
        private static void BuildInfo(RectTransform box, MapObj o)
        {
            // Clearing first makes a new selection replace the previous panel instead of stacking
            // below it. The rows then follow a fixed order: title, enchants, recipe, carrier
            // speed, consume, produce, transport, demands, completions, trade reward and
            // description.
            Clear(box);
            // a person's name, a harvestable's name, else the localized object name
            string title;
            // Harvestables are named from their Harvest type and objects with a positive Fam from
            // the family name. Anything else uses the object name. Each lookup gets o.Name as its
            // fallback.
            if (o.Kind == "HarvestableObject")
            {
                title = HarvestName(o.Harvest, o.Name);
            }
            else if (o.Fam > 0)
            {
                title = FamName(o.Fam, o.Name);
            }
            else
            {
                title = ObjectName(o.Name);
            }
            // A completed object keeps its name, followed by two spaces and the localized
            // "Completed" text.
            if (o.Done)
            {
                title = title + "  " + Message("Completed");
            }
            Sprite titleIcon;
            if (o.Kind == "HarvestableObject")
            {
                titleIcon = HarvestSprite(o.Harvest);
            }
            else
            {
                titleIcon = o.Fam > 0 ? FamHead(o.Fam) : null;
            }
            // With an icon, the title sits in a 38-high row beside a 36-pixel image. Without one
            // it is a plain wrapping text line.
            if (titleIcon != null)
            {
                RectTransform head = Row(box, 38);
                HorizontalLayoutGroup hlg = head.GetComponent<HorizontalLayoutGroup>();
                hlg.padding = new RectOffset(0, 0, 0, 0);
                hlg.spacing = 6f;
                Icon(head, titleIcon, 36);
                Cell(head, title, InfoFont, HeadColor);
            }
            else
            {
                InfoText(box, title, HeadColor);
            }
            foreach (string enchant in o.Enchants)
            {
                // Each enchant id is also the fallback passed to Safe alongside its stripped
                // catalog name.
                InfoText(box, Safe(delegate { return StripRichText(Enchant.EnchantCatalog.GetName(enchant)); }, enchant), EnchantColor);
            }
            if (!string.IsNullOrEmpty(o.Recipe))
            {
                // the recipe itself, its name and its ingredient counts
                InfoRecipe(box, "", o.Recipe, null, o);
            }
            // Speed is shown only when positive, with up to two decimals plus the localized
            // seconds word. For example 1.5 becomes "1.5/s" when the fallback "s" is used.
            if (o.Speed > 0f)
            {
                string psec = Safe(delegate { return LocalizedTextGetter.GetPactData("sec"); }, "s");
                RectTransform row = Row(box, 32);
                row.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(0, 0, 0, 0);
                Cell(row, StripRichText(Message("TransportAmount")), InfoFont, DimColor);
                Cell(row, o.Speed.ToString("0.##") + "/" + psec, InfoFont,
                    TextColor);
            }
            // Rate kinds are 1 consume, 0 produce and 2 transport. InfoRates adds no row for a
            // kind with no recorded rates.
            InfoRates(box, o, 1, Message("Consume"));
            InfoRates(box, o, 0, Message("Produce"));
            InfoRates(box, o, 2, StripRichText(Message("TransportAmount")));
            for (int d = 0; d < o.Demands.Count; d++)
            {
                MapDemand dem = o.Demands[d];
                // A recipe-removal demand is shown as a recipe row with a "Consume :" head. While
                // Current is below Goal it also gets an "Unmet" tail in LoseColor. The
                // four-argument overload passes no recorded object, so this row shows the crafter
                // icon and the definition's counts.
                if (dem.Type == "RecipeRemoveDemand")
                {
                    InfoRecipe(box, Message("Consume") + " :", dem.Id,
                        dem.Current < dem.Goal ? Message("Unmet") : null);
                    continue;
                }
                // the demand's text is the game's own line with a link for each
                // value; [url=...] links carry their icon like in the game,
                // whatever has no icon keeps its shown name
                InfoDemand(box, dem);
            }
            // A negative result skips the line. Zero completions are still shown.
            int done = PortalCompletions(o);
            if (done >= 0)
            {
                InfoText(box, Message("Complete") + "  " + done, TextColor);
            }
            // The reward row appears only for trade objects that have a reward id.
            if (o.Kind == "TradeObject" && !string.IsNullOrEmpty(o.Reward))
            {
                InfoTradeReward(box, o);
            }
            if (!string.IsNullOrEmpty(o.Description))
            {
                InfoText(box, StripRichText(o.Description), DimColor);
            }
        }

        // a demand with its "[url=kind-id]name[/url]" links replaced by icons
        private static void InfoDemand(RectTransform box, MapDemand demand)
        {
            // Everything lands in one 32-high row: unpadded and tightly spaced, with the count at
            // its end.
            RectTransform row = Row(box, 32);
            HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.spacing = 2f;
            // With no demand text, the demand is just its Id: an icon if InfoSprite finds one,
            // otherwise its name.
            if (string.IsNullOrEmpty(demand.Text))
            {
                Sprite icon = InfoSprite(demand.Id);
                if (icon != null)
                {
                    Icon(row, icon, InfoIcon);
                }
                else
                {
                    Cell(row, AnyName(demand.Id), InfoFont, TextColor);
                }
            }
            else
            {
                // Newlines are flattened so the whole text stays in the single horizontal row.
                string text = demand.Text.Replace('\n', ' ');
                int from = 0;
                // For each match, the text before it is emitted first. Then comes group 1's icon,
                // or group 2's shown text when no sprite exists.
                foreach (Match link in LinkPattern.Matches(text))
                {
                    InfoPiece(row, text.Substring(from, link.Index - from));
                    Sprite icon = InfoSprite(link.Groups[1].Value);
                    if (icon != null)
                    {
                        Icon(row, icon, InfoIcon);
                    }
                    else
                    {
                        InfoPiece(row, link.Groups[2].Value);
                    }
                    // from always points just past the last consumed link, so no text is emitted
                    // twice or skipped.
                    from = link.Index + link.Length;
                }
                // The text after the last link, or the whole text when nothing matched.
                InfoPiece(row, text.Substring(from));
            }
            // current / goal at the end like the in-game demand list
            Gap(row, 10f);
            // N0 formats with the current culture's group separators. For example 1500 and 2000
            // read "1,500 / 2,000" under an English culture.
            Cell(row, demand.Current.ToString("N0") + " / " + demand.Goal.ToString("N0"),
                InfoFont, HeadColor);
        }

        /// <summary>
        /// Adds a text cell only when something is left after stripping rich text. A link at the
        /// very start, or two adjacent links, produce empty slices that get no cell.
        /// </summary>
        private static void InfoPiece(RectTransform row, string raw)
        {
            string text = StripRichText(raw);
            if (text.Length > 0)
            {
                Cell(row, text, InfoFont, TextColor);
            }
        }

        // consume/produce: each recorded rate as its own icon next to the amount per second
        private static void InfoRates(RectTransform box, MapObj o, int kind, string label)
        {
            // The row is created lazily on the first rate of the wanted kind, so a kind with no
            // rates adds neither label nor row. The label and the gap after it come once, before
            // the first icon.
            RectTransform row = null;
            string psec = Safe(delegate { return LocalizedTextGetter.GetPactData("sec"); }, "s");
            for (int i = 0; i < o.Rates.Count; i++)
            {
                MapRate rate = o.Rates[i];
                if (rate.Kind != kind)
                {
                    continue;
                }
                if (row == null)
                {
                    row = Row(box, 32);
                    HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
                    hlg.padding = new RectOffset(0, 0, 0, 0);
                    hlg.spacing = 4f;
                    Cell(row, label, InfoFont, DimColor);
                    Gap(row, 6f);
                }
                Icon(row, InfoSprite(rate.Id), InfoIcon);
                // Rates of 1 or more keep two decimals, smaller ones three, so slow rates don't
                // show as 0. For example 2.345 becomes "2.35" and 0.0456 becomes "0.046".
                string perSec = rate.PerSec >= 1f ? rate.PerSec.ToString("0.##") : rate.PerSec.ToString("0.###");
                Cell(row, perSec + "/" + psec, InfoFont, TextColor);
                Gap(row, 8f);
            }
        }
        /// <summary>
        /// Top-left aligned text that wraps and overflows rather than being cut off, so long
        /// descriptions grow the panel.
        /// </summary>
        private static void InfoText(RectTransform box, string value, Color color)
        {
            TextMeshProUGUI t = NewText(box, value, InfoFont, color);
            t.alignment = TextAlignmentOptions.TopLeft;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
        }
        /// <summary>
        /// Without a recorded object, the recipe definition's own counts are shown, led by the
        /// crafter icon.
        /// </summary>
        private static void InfoRecipe(RectTransform box, string head, string recipeID,
            string tail)
        {
            InfoRecipe(box, head, recipeID, tail, null);
        }
        /// <summary>
        /// An empty key or "None" marks an empty ingredient slot. Such slots are neither drawn nor
        /// counted.
        /// </summary>
        private static bool IsNoIngredient(string key)
        {
            return string.IsNullOrEmpty(key) || key == "None";
        }
        /// <summary>
        /// A fixed 18x18 arrow pointing right, placed between ingredients and result. It takes no
        /// raycasts.
        /// </summary>
        private static void RecipeArrow(RectTransform row)
        {
            const int size = 18;
            RectTransform arrow = Rect("Arrow", row);
            LayoutElement layout = arrow.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = size;
            layout.preferredWidth = size;
            layout.minHeight = size;
            layout.preferredHeight = size;
            MapMesh mesh = arrow.gameObject.AddComponent<MapMesh>();
            mesh.raycastTarget = false;
            mesh.Arrow(0f, 0f, size, new Vector2(1f, 0f), DimColor);
        }
        /// <summary>
        /// Shows a recipe as ingredients, an arrow and the result in one row. A failing lookup is
        /// treated like a missing one.
        /// </summary>
        private static void InfoRecipe(RectTransform box, string head, string recipeID,
            string tail, MapObj recorded)
        {
            const int rrRow = 32;
            RecipeDefinition recipe = null;
            try
            {
                RecipeDatabase.TryGetDefinition(recipeID, out recipe);
            }
            catch (Exception)
            {
                recipe = null;
            }
            // Unknown recipes fall back to one text line of head, name and tail. Trim drops the
            // leading space left by an empty head.
            if (recipe == null)
            {
                InfoText(box, (head + " " + RecipeName(recipeID) + (tail != null ? "  " + tail : "")).Trim(),
                    TextColor);
                return;
            }
            RectTransform row = Row(box, rrRow);
            HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.spacing = 4f;
            if (!string.IsNullOrEmpty(head))
            {
                Cell(row, head, InfoFont, TextColor);
            }
            // The crafter icon appears only for definition rows. CrafterHead is tried first, then
            // CrafterSprite when it returns null.
            if (recorded == null)
            {
                Icon(row, CrafterHead(recipe.Crafter.ToString()) ?? CrafterSprite(recipe.Crafter.ToString()), rrRow);
                Gap(row, 4f);
            }
            // The recorded branch needs a RecipeResult. A recorded object without one falls
            // through to the definition's ingredients and result.
            if (recorded != null && recorded.RecipeResult != null)
            {
                // the run's own ingredients and result, time from the ingredient
                // rate or from the result's
                int ingredients = 0;
                for (int i = 0; i < recorded.RecipeIngredients.Count; i++)
                {
                    KeyValuePair<string, int> ing = recorded.RecipeIngredients[i];
                    if (IsNoIngredient(ing.Key))
                    {
                        continue;
                    }
                    ingredients++;
                    Icon(row, InfoSprite(recorded.RecipeIngredients[i].Key), InfoIcon);
                    Cell(row, "x" + recorded.RecipeIngredients[i].Value.ToString("N0"), InfoFont, TextColor);
                    Gap(row, 4f);
                }
                // The arrow is drawn only if at least one real ingredient was shown, so recipes
                // with no input show just the result.
                if (ingredients > 0)
                {
                    RecipeArrow(row);
                }
                Icon(row, InfoSprite(recorded.RecipeResult), InfoIcon);
                Cell(row, "x" + recorded.RecipeResultCount.ToString("N0"), InfoFont,
                    TextColor);
                // The time starts at the recorded RecipeTime. The first positive ingredient that
                // has a positive consume rate for the same id replaces it with count / rate. For
                // example 4 wood at 0.5/s gives 8.
                float time = recorded.RecipeTime;
                bool timed = false;
                for (int i = 0; i < recorded.RecipeIngredients.Count && !timed; i++)
                {
                    KeyValuePair<string, int> ing = recorded.RecipeIngredients[i];
                    if (ing.Value <= 0)
                    {
                        continue;
                    }
                    for (int j = 0; j < recorded.Rates.Count; j++)
                    {
                        MapRate r = recorded.Rates[j];
                        if (r.Kind != 1 || r.Id != recorded.RecipeIngredients[i].Key || r.PerSec <= 0f)
                        {
                            continue;
                        }
                        time = recorded.RecipeIngredients[i].Value / r.PerSec;
                        timed = true;
                        break;
                    }
                }
                // Only for recipes with no counted ingredients does the produce rate of the result
                // set the time. For example 2 results at 0.25/s gives 8.
                if (!timed && ingredients == 0 && recorded.RecipeResultCount > 0)
                {
                    for (int j = 0; j < recorded.Rates.Count; j++)
                    {
                        MapRate r = recorded.Rates[j];
                        if (r.Kind != 0 || r.Id != recorded.RecipeResult || r.PerSec <= 0f)
                        {
                            continue;
                        }
                        time = recorded.RecipeResultCount / r.PerSec;
                        break;
                    }
                }
                // Time is shown only when positive, written with the seconds word directly after
                // it, for example "8s".
                if (time > 0f)
                {
                    string psec = Safe(delegate { return LocalizedTextGetter.GetPactData("sec"); }, "s");
                    Gap(row, 10f);
                    Cell(row, time.ToString("0.##") + psec, InfoFont, DimColor);
                }
            }
            else
            {
                // The definition's ingredients are drawn with the same skip and arrow rules as the
                // recorded branch.
                int ingredients = 0;
                foreach (RecipeValueDefinition ing in recipe.Ingredients)
                {
                    if (IsNoIngredient(ing.Key))
                    {
                        continue;
                    }
                    ingredients++;
                    Icon(row, InfoSprite(ing.Key), InfoIcon);
                    Cell(row, "x" + ing.Count.ToString("N0"), InfoFont, TextColor);
                    Gap(row, 4f);
                }
                if (ingredients > 0)
                {
                    RecipeArrow(row);
                }
                Icon(row, InfoSprite(recipe.Result.Key), InfoIcon);
                Cell(row, "x" + recipe.Result.Count.ToString("N0"), InfoFont, TextColor);
            }
            // The tail comes after the whole row, in LoseColor.
            if (tail != null)
            {
                Gap(row, 8f);
                Cell(row, tail, InfoFont, LoseColor);
            }
        }

        // a trade's reward: a pact row "Pact: <pact>", the "New Recipe:
        // <recipe>" line, otherwise "Get: <reward> x<amount>"
        private static void InfoTradeReward(RectTransform box, MapObj o)
        {
            // A recipe reward returns early through InfoRecipe with no tail, before this method
            // makes its own row.
            if (o.Name == "TradeRecipe")
            {
                InfoRecipe(box, StripRichText(Message("RewardNewRecipe")).Trim(),
                    o.Reward, null);
                return;
            }
            RectTransform row = Row(box, 32);
            HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.spacing = 4f;
            // A pact reward shows "Pact :", the pact's sprite and its name, with no count.
            if (o.Name == "TradePact")
            {
                Cell(row, Message("Pact") + " :", InfoFont, TextColor);
                Icon(row, PactSprite(o.Reward), InfoIcon);
                Cell(row, PactName(o.Reward), InfoFont, TextColor);
                return;
            }
            // Any other reward gets the localized "Get" label, or ">" as fallback. The " xN"
            // suffix appears only for a positive RewardCount.
            string getLabel = Safe(delegate { return LocalizedTextGetter.GetPactData("Get"); }, ">");
            Cell(row, getLabel + " :", InfoFont, TextColor);
            Icon(row, InfoSprite(o.Reward), InfoIcon);
            Cell(row, AnyName(o.Reward) + (o.RewardCount > 0
                ? " x" + o.RewardCount.ToString("N0")
                : ""), InfoFont, TextColor);
        }

        /// <summary>
        /// Picks the reward's icon with the same pact / recipe / other split as InfoTradeReward. It
        /// returns null when there is no reward id.
        /// </summary>
        private static Sprite TradeRewardSprite(MapObj o)
        {
            if (string.IsNullOrEmpty(o.Reward))
            {
                return null;
            }
            if (o.Name == "TradePact")
            {
                return PactSprite(o.Reward);
            }
            if (o.Name == "TradeRecipe")
            {
                return RecipeSprite(o.Reward);
            }
            return AnySprite(o.Reward);
        }

        /// <summary>
        /// The int is cast to the family type enum, and fallback is passed to Safe alongside the
        /// lookup.
        /// </summary>
        private static string FamName(int famType, string fallback)
        {
            return Safe(delegate { return StripRichText(LocalizedTextGetter.GetCharacterData((Fams.EditIfFamAdd.FamType)famType)); },
                fallback);
        }
        private static string HarvestName(int type, string fallback)
        {
            return Safe(delegate { return StripRichText(LocalizedTextGetter.GetHarvestableData((Harvestable.HarvestableType)type, false)); },
                fallback);
        }
        /// <summary>
        /// The key itself is the fallback, so an unlocalized object still shows its raw key.
        /// </summary>
        private static string ObjectName(string key)
        {
            return Safe(delegate { return StripRichText(LocalizedTextGetter.GetMapObjectData(key)); }, key);
        }
        /// <summary>
        /// Any failure in the face lookup returns null, so callers must be ready for no sprite.
        /// </summary>
        private static Sprite FaceSprite(int famType)
        {
            try
            {
                return Fams.FamTypes.GetFaceIcon((Fams.EditIfFamAdd.FamType)famType);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns null when the harvestable database has no instance yet, as well as on any
        /// exception.
        /// </summary>
        private static Sprite HarvestSprite(int type)
        {
            try
            {
                return Harvestable.HarvestableDB.Instance != null ? Harvestable.HarvestableDB.Instance.GetIcon((Harvestable.HarvestableType)type) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        // a round person mark: a white rim around a disc in the given color
        private static void FamDisc(MapMesh mesh, float x, float y, float s, Color32 color)
        {
            float pad = Mathf.Max(2f, s * 0.09f);
            Vector2 c = new Vector2(x + s * 0.5f, y + s * 0.5f);
            mesh.Disc(c, s * 0.5f - 1f, new Color32(255, 255, 255, 255));
            mesh.Disc(c, s * 0.5f - 1f - pad, color);
        }
        /// <summary>
        /// Family types 2 to 8 have their own colours. Every other value, including 0 and 1, gets
        /// the grey also used by KindColor's default.
        /// </summary>
        private static Color32 FamColor(int famType)
        {
            switch (famType)
            {
                case 2:
                    return new Color32(80, 190, 90, 255);
                case 3:
                    return new Color32(230, 200, 90, 255);
                case 4:
                    return new Color32(160, 100, 230, 255);
                case 5:
                    return new Color32(255, 130, 190, 255);
                case 6:
                    return new Color32(70, 120, 235, 255);
                case 7:
                    return new Color32(110, 215, 240, 255);
                case 8:
                    return new Color32(225, 70, 60, 255);
                default:
                    return new Color32(150, 160, 170, 255);
            }
        }
        private static Color32 KindColor(string kind)
        {
            if (kind == "DeliveryBox" || kind == "QuestPortalObject")
            {
                return new Color32(200, 90, 200, 255);    // pink
            }
            if (kind == "TradeObject")
            {
                return new Color32(90, 200, 190, 255);    // cyan
            }
            if (kind == "TelephoneObject")
            {
                return new Color32(230, 120, 60, 255);    // orange
            }
            if (kind == "SafeObject" || kind == "SafeOpenedObject")
            {
                return new Color32(240, 220, 120, 255);   // yellow
            }
            return new Color32(150, 160, 170, 255);   // anything else
        }
        // the upgrade a loss slot was applied from, the slots with no pick
        // assigned spread over the leftover effects
        private static string TaxEffect(JObject slot)
        {
            // The table is rebuilt only when the run path changes, with "" standing for no run. A
            // tax file rewritten under the same path is not read again.
            string path = _run != null ? _run.Path : "";
            if (_taxSlotsFor != path)
            {
                _taxSlotsFor = path;
                _taxSlots.Clear();
                string file = _run != null ? EconomyGraphPlugin.FindRunFile(_run, TaxSuffix) : null;
                try
                {
                    if (file != null)
                    {
                        // Two passes over the lines. First, "order" lines map column j to slot j-1
                        // for non-empty fields; for example "order\tA\t\tB" sets slot 0 to A and
                        // slot 2 to B. Then "entry" lines set slot field1 to field2, so entries
                        // win whatever their place in the file.
                        string[] lines = File.ReadAllLines(file);
                        foreach (string line in lines)
                        {
                            string[] fields = line.Split('\t');
                            if (fields[0] != "order")
                            {
                                continue;
                            }
                            for (int j = 1; j < fields.Length; j++)
                            {
                                if (fields[j].Length > 0)
                                {
                                    _taxSlots[j - 1] = fields[j];
                                }
                            }
                        }
                        foreach (string line in lines)
                        {
                            string[] fields = line.Split('\t');
                            if (fields[0] == "entry" && fields.Length >= 3 && fields[2].Length > 0)
                            {
                                // Int turns a non-numeric index into 0, so a malformed entry lands
                                // on slot 0.
                                _taxSlots[Int(fields[1])] = fields[2];
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A read or parse failure drops every partial mapping, so each slot falls back
                    // to its own effectId.
                    _taxSlots.Clear();
                }
                // Effects in the run's taxSlots that no slot has taken yet become spares, handed
                // out in slot order to unassigned slots. For example, with slots 0,1,2 holding
                // X,Y,Z and the file mapping 0 to Y, the spares X and Z go to slots 1 and 2.
                if (_taxSlots.Count > 0)
                {
                    List<JObject> slots = Objects(_json, "taxSlots");
                    List<string> spare = new List<string>();
                    foreach (JObject taxSlot in slots)
                    {
                        string effect = RunData.Str(taxSlot, "effectId");
                        if (effect != null && !_taxSlots.ContainsValue(effect))
                        {
                            spare.Add(effect);
                        }
                    }
                    foreach (JObject taxSlot in slots)
                    {
                        int index = (int)RunData.Long(taxSlot, "slotIndex");
                        if (_taxSlots.ContainsKey(index) || spare.Count <= 0)
                        {
                            continue;
                        }
                        _taxSlots[index] = spare[0];
                        spare.RemoveAt(0);
                    }
                }
            }
            string picked;
            // A slot with no mapping, or any slot when the table is empty, returns its own
            // effectId.
            return _taxSlots.TryGetValue((int)RunData.Long(slot, "slotIndex"), out picked) ? picked : RunData.Str(slot, "effectId");
        }
        /// <summary>
        /// Each line is tab-separated with a tag first, and lines with fewer than two fields are
        /// skipped. payTag starts as "Cash" and the last "pay" line wins. "res", "tag" and "item"
        /// lines attach to the latest entry, and "itemres" to that entry's latest item. Lines
        /// before the first entry, other than "pay", are ignored.
        /// </summary>
        private static Dictionary<string, TaxLoss> LoadTaxes(string path, out string payTag)
        {
            payTag = "Cash";
            Dictionary<string, TaxLoss> taxes = new Dictionary<string, TaxLoss>();
            if (path == null)
            {
                return taxes;
            }
            try
            {
                TaxLoss cur = null;
                TaxItem curItem = null;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 2)
                    {
                        continue;
                    }
                    switch (f[0])
                    {
                        case "pay":
                            payTag = f[1];
                            break;
                        case "entry":
                            // An entry needs at least nine fields and is keyed by its third. A
                            // later entry with the same key replaces the earlier one, and starting
                            // an entry forgets the previous current item.
                            if (f.Length < 9)
                            {
                                break;
                            }
                            cur = new TaxLoss();
                            curItem = null;
                            cur.Points = Int(f[3]);
                            cur.CancelledSales = Int(f[4]);
                            // An empty rate field is stored as null, not "".
                            cur.RateText = f[8].Length > 0 ? f[8] : null;
                            cur.Patron = Int(f[5]);
                            cur.ExtraHits = Int(f[6]);
                            taxes[f[2]] = cur;
                            break;
                        case "res":
                            if (cur != null && f.Length >= 3)
                            {
                                Add(cur.Resources, f[1], Int(f[2]));
                            }
                            break;
                        case "tag":
                            if (cur != null && f.Length >= 3)
                            {
                                Add(cur.Tags, f[1], Int(f[2]));
                            }
                            break;
                        case "item":
                            if (cur != null && f.Length >= 3)
                            {
                                curItem = new TaxItem();
                                curItem.Id = f[1];
                                curItem.Count = Int(f[2]);
                                cur.Items.Add(curItem);
                            }
                            break;
                        case "itemres":
                            if (curItem != null && f.Length >= 3)
                            {
                                Add(curItem.Resources, f[1], Int(f[2]));
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the dictionary is emptied, but payTag keeps any "pay" value already
                // read.
                EconomyGraphPlugin.Log.LogWarning("[view] cannot read " + Path.GetFileName(path) + ": " + e.Message);
                taxes.Clear();
            }
            return taxes;
        }
        /// <summary>
        /// A missing key starts from 0, so repeated keys add up. For example res lines of 3 and 4
        /// for one id store 7.
        /// </summary>
        private static void Add(Dictionary<string, int> into, string key, int amount)
        {
            int have;
            into.TryGetValue(key, out have);
            into[key] = have + amount;
        }
        /// <summary>
        /// Parses with the invariant culture. Empty, non-numeric or out-of-range text gives 0, and
        /// so does "1,000", because thousands separators are not allowed.
        /// </summary>
        private static int Int(string s)
        {
            int n;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
        /// <summary>
        /// A missing key reads as 0.
        /// </summary>
        private static int Amount(Dictionary<string, int> from, string key)
        {
            int n;
            from.TryGetValue(key, out n);
            return n;
        }
    }
}
