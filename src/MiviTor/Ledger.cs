/*
 * Keeps a per-shift record of what each tax effect cost the player, and can fill that record with
 * a seeded invented shift for display before any real tax has been taken. LedgerHost holds
 * host-provided logging hooks and settings, plus a lookup of the resource tag that losses are
 * charged in. Ledger.Entries is the one shared list: Get finds or creates the TaxEntry for an
 * effect and slot, and callers then add to that entry's totals and ItemLoss rows. FillDummy wipes
 * the list, sets IsDummy and fills it from one of the fixed effect sets. DropDummy must run before
 * real recording begins, or real totals would be added onto the invented ones.
 */
using System;
using System.Collections.Generic;

namespace MiviTor
{
    // Host callbacks supplied by the plugin
    internal static class LedgerHost
    {
        /// <summary>
        /// While this is null, Trace, Info and Warn do nothing.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Trace logs only when this delegate exists and returns true.
        /// </summary>
        internal static Func<bool> TraceEnabled;
        internal static Func<bool> SaveEnabled;
        // Fired when a run begins for real.
        internal static Action RunStarting;
        internal static string RunPayTag;

        /// <summary>
        /// Most verbose output goes through here, so it costs one delegate call when tracing is
        /// off.
        /// </summary>
        internal static void Trace(string line)
        {
            if (Log != null && TraceEnabled != null && TraceEnabled()) Log.LogInfo(line);
        }

        internal static void Info(string line) { if (Log != null) Log.LogInfo(line); }

        internal static void Warn(string line) { if (Log != null) Log.LogWarning(line); }

        /// <summary>
        /// Asks the game for the current win condition's target tag and falls back to "Cash" when
        /// there is no manager, no win condition, an empty or "None" tag, or any exception along
        /// the way.
        /// </summary>
        internal static string PayTag()
        {
            try
            {
                GameState.GameStateManager gsm = GameState.GameStateManager.Instance;
                GameState.WinCondition win = gsm != null ? gsm.GetWinCondition() : null;
                string tag = win != null ? win.GetTargetTag() : null;
                if (string.IsNullOrEmpty(tag) || tag == "None") return "Cash";
                return tag;
            }
            catch (Exception)
            {
                return "Cash";
            }
        }
    }

    // What a single item lost on one tax effect: how many were taken, and what they would
    // have converted into had a sale happened.
    internal sealed class ItemLoss
    {
        /// <summary>
        /// Key of this row in TaxEntry.Items, set once by TaxEntry.GetItem.
        /// </summary>
        public string ItemID;
        public int Count;
        /// <summary>
        /// Per-resource totals for all units counted so far, already multiplied by count.
        /// </summary>
        public readonly Dictionary<string, int> Resources = new Dictionary<string, int>();

        /// <summary>
        /// Each tag pairs with a per-unit yield that is multiplied by count. For example, 30 Gold
        /// at Luxury 50 and Cash 10 adds 1500 Luxury and 300 Cash. A "None" tag or a zero yield
        /// adds nothing, so an item with no tags only raises Count.
        /// </summary>
        public void Add(int count, string tag1, int c1, string tag2, int c2, string tag3, int c3)
        {
            Count += count;
            AddTag(tag1, c1 * count);
            AddTag(tag2, c2 * count);
            AddTag(tag3, c3 * count);
        }

        public void AddTag(string tag, int amount)
        {
            // Empty, "None" and zero amounts are dropped, so Resources never gains a key with no
            // change. Negative amounts are not filtered and lower the total.
            if (string.IsNullOrEmpty(tag) || tag == "None" || amount == 0) return;
            int cur;
            Resources.TryGetValue(tag, out cur);
            Resources[tag] = cur + amount;
        }
    }

    // Everything one tax effect did to the shift, in the game's own number space
    internal sealed class TaxEntry
    {
        public string EffectID;
        /// <summary>
        /// Position of the effect. Ledger.Get treats effect and slot together as the entry's
        /// identity and orders Entries by slot.
        /// </summary>
        public int Slot;

        public int Points;                         // fame, land, order execute completion
        /// <summary>
        /// -1 means no patron. Dump prints the patron only when it is above zero.
        /// </summary>
        public int PatronID = -1;

        public readonly Dictionary<string, int> LostResources = new Dictionary<string, int>(); // game tag -> amount
        public int CancelledSales;
        /// <summary>
        /// Keyed by item ID. Use GetItem so each item has exactly one row.
        /// </summary>
        public readonly Dictionary<string, ItemLoss> Items = new Dictionary<string, ItemLoss>();

        public readonly Dictionary<string, int> LostTags = new Dictionary<string, int>();      // extra research tags
        public int ExtraHits;                      // harvest penalty, in points of progress
        public string RateText;                    // pact rarity, conveyor speed

        // Seconds the shift had been running when the effect began.
        public float ActiveSeconds;

        /// <summary>
        /// Returns the existing row or inserts a new one with Count 0, so callers can always add to
        /// the result.
        /// </summary>
        public ItemLoss GetItem(string itemID)
        {
            ItemLoss it;
            if (!Items.TryGetValue(itemID, out it))
            {
                it = new ItemLoss();
                it.ItemID = itemID;
                Items[itemID] = it;
            }
            return it;
        }

        /// <summary>
        /// Same filtering as ItemLoss.AddTag: empty, "None" and zero are ignored, and other amounts
        /// are summed per tag.
        /// </summary>
        public void AddLostResource(string tag, int amount)
        {
            if (string.IsNullOrEmpty(tag) || tag == "None" || amount == 0) return;
            int cur;
            LostResources.TryGetValue(tag, out cur);
            LostResources[tag] = cur + amount;
        }

        /// <summary>
        /// Kept apart from LostResources so extra research tags are listed separately from the
        /// game's resource tags.
        /// </summary>
        public void AddLostTag(string tag, int amount)
        {
            if (string.IsNullOrEmpty(tag) || tag == "None" || amount == 0) return;
            int cur;
            LostTags.TryGetValue(tag, out cur);
            LostTags[tag] = cur + amount;
        }

        /// <summary>
        /// PatronID, ActiveSeconds and EffectID are not checked. An entry that only names a patron
        /// still counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return Points == 0 && LostResources.Count == 0 && CancelledSales == 0
                         && Items.Count == 0 && LostTags.Count == 0 && ExtraHits == 0
                         && string.IsNullOrEmpty(RateText); }
        }
    }

    /// <summary>
    /// Static store for the current shift. All state lives in Entries and IsDummy.
    /// </summary>
    internal static class Ledger
    {
        // True while the ledger holds the invented 10-minute shift rather than the real one.
        public static bool IsDummy;

        /// <summary>
        /// Wipes every entry and clears the dummy flag. Both FillDummy and DropDummy start from
        /// here.
        /// </summary>
        public static void Reset()
        {
            Entries.Clear();
            IsDummy = false;
        }

        // Drop the dummy once, so the ledger records the real shift from here on.
        public static void DropDummy()
        {
            // Returns early on a real ledger, so calling this more than once never erases recorded
            // real data.
            if (!IsDummy) return;
            Reset();
            LedgerHost.Trace("[ledger] dropped the dummy; recording the real shift");
        }

        /// <summary>
        /// Looks up the entry by slot and effect ID with a linear scan. If none matches, it creates
        /// an entry with zeroed totals, adds it and re-sorts the list by slot. The same reference
        /// is returned on later calls, so callers add to it in place.
        /// </summary>
        public static TaxEntry Get(string effectID, int slot)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Slot == slot && Entries[i].EffectID == effectID) return Entries[i];
            TaxEntry e = new TaxEntry();
            e.EffectID = effectID;
            e.Slot = slot;
            Entries.Add(e);
            // Re-sorting after each insert keeps Entries in slot order for Dump and for anything
            // that walks the list.
            Entries.Sort(delegate (TaxEntry a, TaxEntry b) { return a.Slot.CompareTo(b.Slot); });
            return e;
        }

        /// <summary>
        /// Public and shared. Anything that reads it sees dummy and real entries the same way, and
        /// only IsDummy tells them apart.
        /// </summary>
        public static readonly List<TaxEntry> Entries = new List<TaxEntry>();

        /// <summary>
        /// Builds one multi-line log message. Totals that are zero or unset are left out, and each
        /// item is listed on its own indented line under its entry.
        /// </summary>
        public static void Dump()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[ledger] entries=").Append(Entries.Count);
            for (int i = 0; i < Entries.Count; i++)
            {
                TaxEntry e = Entries[i];
                sb.Append('\n').Append("  slot").Append(e.Slot).Append(' ').Append(e.EffectID);
                if (e.Points != 0) sb.Append(" points=").Append(e.Points);
                if (e.CancelledSales != 0) sb.Append(" sales=").Append(e.CancelledSales);
                if (e.ExtraHits != 0) sb.Append(" hits=").Append(e.ExtraHits);
                if (!string.IsNullOrEmpty(e.RateText)) sb.Append(" rate=").Append(e.RateText);
                if (e.PatronID > 0) sb.Append(" patron=").Append(e.PatronID);
                foreach (KeyValuePair<string, int> r in e.LostResources)
                    sb.Append(' ').Append(r.Key).Append('=').Append(r.Value);
                foreach (KeyValuePair<string, int> r in e.LostTags)
                    sb.Append(' ').Append(r.Key).Append('=').Append(r.Value);
                foreach (KeyValuePair<string, ItemLoss> it in e.Items)
                {
                    sb.Append('\n').Append("    ").Append(it.Key).Append(" x").Append(it.Value.Count);
                    foreach (KeyValuePair<string, int> r in it.Value.Resources)
                        sb.Append(' ').Append(r.Key).Append('=').Append(r.Value);
                }
            }
            // Info rather than Trace, so the dump appears whenever a log source is set, even with
            // tracing turned off.
            LedgerHost.Info(sb.ToString());
        }

        // Dummy data: a shift that never happened, shown before any tax is taken, so the window
        // reads as what it would look like once the player has earned up to their first claim.
        // The item totals are reconstructed the way the hook builds them — price table times
        // count — and each effect carries a different mix so the window exercises the magnitude
        // scaling and the per-item breakdown each drill-down has to show.
        private static readonly string[][] DummySets = new string[][]
        {
            new string[] {"LongerCraft", "ReduceItemCraftResult", "SlowConveyor"},                                                    // Miss
            new string[] {"LandCountPenalty", "CutBuffCash", "HarvestRockPenalty"},                                                   // Failure
            new string[] {"OrderExecutePenalty", "Centralization", "LockRandomPatron"},                                               // Meltdown
            new string[] {"CutLocalTag", "SampleProvision", "HarvestTreePenalty"},                                                    // mixed
            new string[] {"NoTagRandomPatron", "ReduceTagCraftResult", "FamCountPenalty"},                                            // mixed
            new string[] {"BlockTopSales", "LowPriceCashCut", "ResourceDeficit"},                                                     // synergies
            new string[] {"CutBuffResource", "ReducePactRarity", "HighPriceCashCut"},
        };

        // Tag the dummy charges its point-based losses in.
        public static string DummyPayTag = "Cash";

        /// <summary>
        /// Number of dummy sets. Any int passed to FillDummy is wrapped into this range.
        /// </summary>
        public static int DummySetCount
        {
            get { return DummySets.Length; }
        }

        /// <summary>
        /// Each call rebuilds the ledger from scratch and marks it as dummy. A given setIndex seeds
        /// the same random sequence on each call, so it produces the same invented shift.
        /// </summary>
        public static void FillDummy(int setIndex)
        {
            Reset();
            IsDummy = true;

            // Wraps both positive and negative indexes into range. With 7 sets, -1 gives (-1 % 7 +
            // 7) % 7 = 6, and 9 gives 2.
            string[] set = DummySets[((setIndex % DummySets.Length) + DummySets.Length) % DummySets.Length];
            // One generator is shared by all slots in the set. Adding, removing or reordering any
            // rng.Next call changes every value drawn after it, including those of later slots.
            System.Random rng = new System.Random(setIndex * 7919 + 17);

            for (int slot = 0; slot < set.Length; slot++)
            {
                // Slot equals the effect's position in the set, so each effect gets its own entry
                // even if names repeat.
                TaxEntry e = Get(set[slot], slot);
                // A drill-down reads the shift back as it was when this effect began, and its
                // magnitude table is written for the player ten minutes in.
                e.ActiveSeconds = 600f;
                FillDummyEntry(e, rng);
            }
        }

        /// <summary>
        /// Picks a loss shape per effect ID. Names without a case fall to default and get the full
        /// item list. In the sets, these are LongerCraft, SampleProvision and ReduceTagCraftResult.
        /// </summary>
        private static void FillDummyEntry(TaxEntry e, System.Random rng)
        {
            switch (e.EffectID)
            {
                case "FamCountPenalty":   // flat fame: 160 per tier → point magnitude axis
                    // Next(60) gives 0..59, so Points ranges from 160 × 40 = 6400 to 160 × 99 =
                    // 15840. The money loss below is then 1 to 6 times that.
                    e.Points = 160 * (40 + rng.Next(60));
                    // and the fame it cost converts into money, reported on conversion
                    e.AddLostResource(DummyPayTag, e.Points * (1 + rng.Next(6)));
                    break;
                case "LandCountPenalty":  // flat land: 800 per tier
                    e.Points = 800 * (20 + rng.Next(30));
                    e.AddLostResource(DummyPayTag, e.Points * (1 + rng.Next(6)));
                    break;
                case "OrderExecutePenalty":  // flat: 500 per tier
                    e.Points = 500 * (8 + rng.Next(30));
                    e.AddLostResource(DummyPayTag, e.Points * (1 + rng.Next(4)));
                    break;
                case "CutBuffCash":
                    // These effects put their loss only in resource totals, with no item rows.
                    e.AddLostResource("Cash", 8000 + rng.Next(90000));
                    break;
                case "NoTagRandomPatron":
                    // Fixed patron IDs, so the patron display always has a value above zero to
                    // show.
                    e.PatronID = 2;
                    e.AddLostResource("Construction", 4000 + rng.Next(60000));
                    break;
                case "CutLocalTag":
                    e.AddLostResource("Luxury", 2000 + rng.Next(40000));
                    break;
                case "CutBuffResource":
                    e.AddLostResource("Construction", 2000 + rng.Next(20000));
                    e.AddLostResource("Chemical", 3000 + rng.Next(30000));
                    e.AddLostResource("Magic", 1000 + rng.Next(20000));
                    e.AddLostResource("Fuel", 4000 + rng.Next(40000));
                    break;

                // Here the items carry only Cash, so the breakdown shows money alone with no
                // resource tags.
                case "LowPriceCashCut":  // the shift's cheapest-priced sales
                    AddDummyItem(e, rng, "Iron", 200, "Cash", 1, "None", 0, "None", 0);
                    AddDummyItem(e, rng, "Lemonade", 60, "Cash", 5, "None", 0, "None", 0);
                    AddDummyItem(e, rng, "Lye", 45, "Cash", 1, "None", 0, "None", 0);
                    AddDummyItem(e, rng, "Compost", 120, "Cash", 1, "None", 0, "None", 0);
                    break;
                case "HighPriceCashCut":  // the shift's most-expensive-priced sales
                    AddDummyItem(e, rng, "Gold", 40, "Cash", 10, "None", 0, "None", 0);
                    AddDummyItem(e, rng, "Pickaxe", 8, "Cash", 10, "None", 0, "None", 0);
                    AddDummyItem(e, rng, "Adamantite", 6, "Cash", 500, "None", 0, "None", 0);
                    break;
                case "ResourceDeficit":  // every resource, several units each
                    e.AddLostResource("Construction", 20000 + rng.Next(60000));
                    e.AddLostResource("Grocery", 1000 + rng.Next(20000));
                    e.AddLostResource("Luxury", 5000 + rng.Next(30000));
                    e.AddLostResource("Fertilizer", 2000 + rng.Next(20000));
                    e.AddLostResource("Chemical", 3000 + rng.Next(40000));
                    e.AddLostResource("Magic", 1000 + rng.Next(30000));
                    e.AddLostResource("Fuel", 10000 + rng.Next(60000));
                    break;

                case "BlockTopSales":
                    FillDummyItems(e, rng);
                    // The cancelled-sale count is the sum of all item counts, so it always matches
                    // the item rows below it.
                    foreach (KeyValuePair<string, ItemLoss> it in e.Items) e.CancelledSales += it.Value.Count;
                    break;
                case "ReducePactRarity":
                    e.RateText = "-20%";
                    break;
                case "Centralization":
                    FillDummyItems(e, rng);
                    foreach (KeyValuePair<string, ItemLoss> it in e.Items) e.CancelledSales += it.Value.Count;
                    break;
                case "LockRandomPatron":
                    e.PatronID = 8;
                    FillDummyItems(e, rng);
                    break;
                case "ReduceItemCraftResult":
                    FillDummyItems(e, rng);
                    // Research tags drawn from separate ranges, so the four totals land at
                    // different sizes.
                    e.AddLostTag("RelicCobalt", 100 + rng.Next(400));
                    e.AddLostTag("RelicAmethyst", 50 + rng.Next(300));
                    e.AddLostTag("RelicRuby", 10 + rng.Next(80));
                    e.AddLostTag("RelicJade", 5 + rng.Next(60));
                    break;
                case "HarvestRockPenalty":
                case "HarvestTreePenalty":
                    // Range 3000..92999 points of progress.
                    e.ExtraHits = 3000 + rng.Next(90000);
                    break;
                case "SlowConveyor":
                    e.RateText = "-90%";
                    break;

                // Covers the set entries with no case above.
                default:
                    FillDummyItems(e, rng);
                    break;
            }
        }

        /// <summary>
        /// Fifteen items, always added in this order, each drawing once from rng. Summon-Worker has
        /// no tags, so it adds a count and no resources.
        /// </summary>
        private static void FillDummyItems(TaxEntry e, System.Random rng)
        {
            AddDummyItem(e, rng, "Gold", 40, "Luxury", 50, "Cash", 10, "None", 0);
            AddDummyItem(e, rng, "Iron", 200, "Construction", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "Lemonade", 60, "Grocery", 1, "Cash", 5, "None", 0);
            AddDummyItem(e, rng, "Nitro", 30, "Fuel", 100, "Cash", 10, "None", 0);
            AddDummyItem(e, rng, "Soda", 25, "Chemical", 100, "Cash", 10, "None", 0);
            AddDummyItem(e, rng, "Wax", 80, "Chemical", 1, "Grocery", 1, "Fuel", 1);
            AddDummyItem(e, rng, "Mercury", 90, "Magic", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "Lye", 45, "Chemical", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "MagicChunk", 55, "Magic", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "Gunpowder", 35, "Fuel", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "Compost", 120, "Fertilizer", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "GemPowder", 20, "Magic", 20, "Cash", 1, "None", 0);
            AddDummyItem(e, rng, "Pickaxe", 8, "Construction", 100, "Cash", 10, "None", 0);
            AddDummyItem(e, rng, "Adamantite", 6, "Fuel", 2000, "Cash", 500, "None", 0);
            AddDummyItem(e, rng, "Summon-Worker", 12, "None", 0, "None", 0, "None", 0);
        }

        // count = (half of scale) .. (two and a half scale), so the kept share varies per label
        private static void AddDummyItem(TaxEntry e, System.Random rng, string itemID, int scale,
            string t1, int c1, string t2, int c2, string t3, int c3)
        {
            // Next(scale * 2) returns 0..2·scale−1. For Gold at scale 40, the count runs from 20
            // to 99.
            int count = (scale / 2) + rng.Next(scale * 2);
            // Goes through GetItem, so an item already on the entry is added to rather than
            // replaced.
            e.GetItem(itemID).Add(count, t1, c1, t2, c2, t3, c3);
        }
    }
}
