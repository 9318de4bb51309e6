using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BaseSystem;
using Buff.Debuffs;
using Fams;
using HarmonyLib;
using Harvestable;
using Harvestable.HarvestableManagerHelper;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Tax;

namespace MiviTor
{
    // ---------- TAX ----------
    //
    // Every tax effect reports through one of the game's own calls. The hooks below read the
    // values those calls pass, plus the craft and harvest objects where a tax changes a result.

    /// <summary>
    /// Harmony patches. Nothing here recalculates a value: every hook reads a number the game
    /// has already decided and adds it to the open entry.
    /// </summary>
    internal static class TaxHooks
    {
        // ---------- state of the tax currently running ----------

        private static readonly Dictionary<string, int> ActiveSlots = new Dictionary<string, int>();

        // ---------- slot of each applied effect instance ----------
        private static readonly Dictionary<object, int> SlotByEffect = new Dictionary<object, int>();

        // ---------- reflection ----------
        private static TaxRuntimeController _controller;

        /// <summary>
        /// Each field stays null when its name is not found, and the hooks that need it then do
        /// nothing.
        /// </summary>
        private static FieldInfo _cachedSlotsField;
        private static FieldInfo _contextField;
        private static FieldInfo _activeEffectIDField;
        private static FieldInfo _appliedAmountField;
        private static FieldInfo _penaltyTagField;
        private static FieldInfo _repayTagField;

        private static FieldInfo _localTagTargetField;

        private static FieldInfo _snapshotsField;
        private static PropertyInfo _baseResultCountProp;

        // ---------- recipe results ----------
        //
        // The recipe modifier service keeps a snapshot of each modified recipe's original result
        // count. _snapshots is non-public but is itself a Dictionary, so it is read with
        // IDictionary and the per-recipe value with its BaseResultCount property, rather than by
        // naming the snapshot type.

        private static RecipeTemporaryModifierService _recipeModifiers;
        /// <summary>
        /// This holds base counts keyed by recipe. It is valid only while LastSeenCount still
        /// matches the recipe's count.
        /// </summary>
        private static readonly Dictionary<Recipe, int> BaseCountCache = new Dictionary<Recipe, int>();
        private static readonly Dictionary<Recipe, int> LastSeenCount = new Dictionary<Recipe, int>();

        // ---------- per-hook trigger counting ----------

        private static readonly Dictionary<string, int> Tries = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> Hits = new Dictionary<string, int>();

        // ---------- which item is being sold ----------

        private static string _depositItemID;
        /// <summary>
        /// This is zero outside a deposit. The sale hooks treat zero as an unknown count.
        /// </summary>
        private static int _depositCount;

        // ---------- carries ----------
        private static readonly Dictionary<Recipe, float> SlowCarry = new Dictionary<Recipe, float>();
        /// <summary>
        /// These hold fractions of a unit below 1, kept per recipe between crafts.
        /// </summary>
        private static readonly Dictionary<Recipe, float> LockCarry = new Dictionary<Recipe, float>();

        // ---------- harvest extra hits ----------
        private static FieldInfo _propField;

        // ---------- which targeted consequence succeeded ----------
        private static bool _patronCutHit;
        /// <summary>
        /// This is reset at each StartRuntime.
        /// </summary>
        private static bool _loggedHarvest;

        private static void Count(string effectID, bool hit)
        {
            // Inactive effects are not counted at all, so their tries and hits stay empty.
            if (!IsActive(effectID))
            {
                return;
            }
            int n;
            Tries.TryGetValue(effectID, out n);
            Tries[effectID] = n + 1;
            // Every query adds a try, but only one that fired adds a hit. Hits is therefore never
            // above Tries.
            if (!hit)
            {
                return;
            }
            Hits.TryGetValue(effectID, out n);
            Hits[effectID] = n + 1;
        }

        /// <summary>
        /// Resolves the non-public fields the tax patches read.
        /// </summary>
        internal static void Init(Harmony harmony)
        {
            _cachedSlotsField = AccessTools.Field(typeof(TaxRuntimeController), "_cachedSlots");
            _contextField = AccessTools.Field(typeof(TaxRuntimeController), "_context");
            _activeEffectIDField = AccessTools.Field(typeof(TaxRuntimeController), "_activeEffectID");
            _appliedAmountField = AccessTools.Field(typeof(RepaymentLoseCashPenaltyTaxEffectBase), "_appliedAmount");
            _penaltyTagField = AccessTools.Field(typeof(OrderExecutePenaltyTaxEffect), "_penaltyTagCount");
            _repayTagField = AccessTools.Field(typeof(DebuffRelicRepaymentLoseCash), "_penaltyTagCount");
            _localTagTargetField = AccessTools.Field(typeof(TaxResourceRecordCutService), "_localTagTargetID");
            _snapshotsField = AccessTools.Field(typeof(RecipeTemporaryModifierService), "_snapshots");
            _propField = AccessTools.Field(typeof(TakenDamageCalculator), "_prop");

            Type snap = AccessTools.Inner(typeof(RecipeTemporaryModifierService), "RecipeSnapshot");
            _baseResultCountProp = snap != null ? AccessTools.Property(snap, "BaseResultCount") : null;

            if (_appliedAmountField == null)
            {
                LedgerHost.Warn("[hook] cannot read _appliedAmount");
            }
            if (_penaltyTagField == null)
            {
                LedgerHost.Warn("[hook] cannot read _penaltyTagCount");
            }
            if (_snapshotsField == null || _baseResultCountProp == null)
            {
                LedgerHost.Warn("[hook] cannot read the recipe snapshots; craft losses stay 0");
            }
            if (_propField == null)
            {
                LedgerHost.Warn("[hook] cannot read _prop; extra hits stay 0");
            }
            if (_repayTagField == null)
            {
                LedgerHost.Warn("[hook] cannot read the repayment penalty");
            }
        }

        // ---------- helpers ----------

        /// <summary>Returns the slot for this effect, first from the live slot list and then
        /// from the slot recorded when <c>Apply</c> ran; 0 when neither knows it.</summary>
        internal static int SlotOf(string effectID)
        {
            // The live slot list wins over ActiveSlots. The index into _cachedSlots is the slot
            // number.
            TaxSlotData[] slots = Slots();
            if (slots != null)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].EffectID == effectID)
                    {
                        return i;
                    }
                }
            }
            int found;
            if (ActiveSlots.TryGetValue(effectID, out found))
            {
                return found;
            }
            // An effect known to neither source is reported as slot 0, the same as a real first
            // slot.
            return 0;
        }

        /// <summary>True when the controller's applied effect is this one, or when an
        /// <c>Apply</c> of it has been seen and not yet removed.</summary>
        internal static bool IsActive(string effectID)
        {
            // _activeEffectID is what the controller actually applied this run. It is the
            // authority: ActiveSlots only learns of an effect when one of its Apply
            // postfixes fires.
            TaxRuntimeController c = Controller();
            // A missing controller or a failed read falls through to the Apply record below.
            if (c != null)
            {
                try
                {
                    if (_activeEffectIDField != null)
                    {
                        string applied = _activeEffectIDField.GetValue(c) as string;
                        if (applied == effectID)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception) { }
            }
            return ActiveSlots.ContainsKey(effectID);
        }

        private static TaxRuntimeController Controller()
        {
            // The controller is found once and cached. The cache is cleared at StartRuntime, so a
            // new run looks it up again.
            if (_controller != null)
            {
                return _controller;
            }
            try
            {
                _controller = UnityEngine.Object.FindAnyObjectByType<TaxRuntimeController>();
            }
            catch (Exception)
            {
                _controller = null;
            }
            return _controller;
        }

        /// <summary>The run's own context, exactly as the controller holds it.</summary>
        internal static TaxEffectContext Context()
        {
            TaxRuntimeController c = Controller();
            if (c == null || _contextField == null)
            {
                return null;
            }
            try
            {
                return _contextField.GetValue(c) as TaxEffectContext;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static TaxSlotData[] Slots()
        {
            TaxRuntimeController c = Controller();
            if (c == null || _cachedSlotsField == null)
            {
                return null;
            }
            try
            {
                return _cachedSlotsField.GetValue(c) as TaxSlotData[];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static TaxEntry Entry(string effectID)
        {
            // The placeholder entry is dropped before the real one is fetched, so it never
            // receives a tax's values.
            Ledger.DropDummy();
            return Ledger.Get(effectID, SlotOf(effectID));
        }

        /// <summary>Every non-abstract method of this name and signature declared on a tax effect type.</summary>
        private static List<MethodBase> DeclaredOnTaxEffects(string name, Type[] args)
        {
            List<MethodBase> methods = new List<MethodBase>();
            // Only types in the assembly that declares ITaxEffect are scanned. Interfaces are
            // skipped because they have no body to patch.
            foreach (Type t in typeof(ITaxEffect).Assembly.GetTypes())
            {
                if (t.IsInterface || !typeof(ITaxEffect).IsAssignableFrom(t))
                {
                    continue;
                }
                // DeclaredOnly means an inherited Apply is not patched a second time through each
                // subclass. Each body is patched once, on the type that declares it.
                MethodInfo m = t.GetMethod(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null, args, null);
                // Abstract methods have no body, so they cannot be patched.
                if (m != null && !m.IsAbstract)
                {
                    methods.Add(m);
                }
            }
            return methods;
        }

        /// <summary>
        /// True when the effective require time of the recipe at this crafter's work speed is
        /// longer than the recipe's own require time.
        /// </summary>
        private static bool IsSlowedNow(CrafterFamObjectBase crafter, Recipe recipe)
        {
            try
            {
                float speed = ((FamObject)crafter).GetWorkSpeedPerSec();
                // A crafter with no work speed is never reported as slowed.
                if (speed <= 0f)
                {
                    return false;
                }
                return TaxRecipeCraftTimeService.GetEffectiveRequireTime(recipe, speed) > recipe.RequireTime;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // True when the crafter is of the Fam type that belongs to the locked patron.
        private static bool IsLockedFam(CrafterFamObjectBase crafter)
        {
            Patron locked = TaxPatronLockService.LockedPatron;
            // With no locked patron, or a patron missing from the Fam table, no crafter is the
            // locked one.
            if (locked == Patron.None)
            {
                return false;
            }
            EditIfFamAdd.FamType famType;
            if (!Patrons.FAM.TryGetValue(locked, out famType))
            {
                return false;
            }
            return ((FamObject)crafter).GetFamType() == famType;
        }

        /// <summary>
        /// The active result tax, highest priority first. The shortfall below the recipe's base
        /// count at <c>TryExecuteCraft</c> is attributed to it.
        /// </summary>
        private static string ActiveResultCutTax()
        {
            // Only one result tax receives the shortfall. When several are active, the first in
            // this order takes it all.
            if (IsActive("SampleProvision"))
            {
                return "SampleProvision";
            }
            if (IsActive("ReduceItemCraftResult"))
            {
                return "ReduceItemCraftResult";
            }
            if (IsActive("ReduceTagCraftResult"))
            {
                return "ReduceTagCraftResult";
            }
            return null;
        }

        /// <summary>
        /// The recipe's count before any temporary modifier, read back as
        /// <c>_snapshots[recipe].BaseResultCount</c>. Falls back to the current count when no
        /// snapshot exists, and is cached for as long as the current count stays the same.
        /// </summary>
        private static int BaseResultCount(Recipe recipe)
        {
            int cur = recipe.Result.Count;
            int seenCount, cached;
            // The cache holds only while the recipe's current count matches the count seen last
            // time. When a modifier changes the count, the snapshot is read again through
            // reflection.
            if (LastSeenCount.TryGetValue(recipe, out seenCount) && seenCount == cur &&
                BaseCountCache.TryGetValue(recipe, out cached))
            {
                return cached;
            }
            // With no snapshot, no service or a failed read, the base equals the current count.
            // The residue is then 0 and no result loss is booked.
            int baseCount = cur;
            if (_snapshotsField != null && _baseResultCountProp != null && _recipeModifiers != null)
            {
                try
                {
                    IDictionary snaps = _snapshotsField.GetValue(_recipeModifiers) as IDictionary;
                    if (snaps != null && snaps.Contains(recipe))
                    {
                        object snap = snaps[recipe];
                        if (snap != null)
                        {
                            baseCount = (int)_baseResultCountProp.GetValue(snap, null);
                        }
                    }
                }
                catch (Exception) { }
            }
            LastSeenCount[recipe] = cur;
            BaseCountCache[recipe] = baseCount;
            return baseCount;
        }

        /// <summary>Adds a craft result loss to an entry, under the right key. A tag result loses a
        /// tag; an item result loses an item.</summary>
        private static void AddResultLoss(TaxEntry entry, Recipe recipe, int lostCount)
        {
            // A zero or negative loss books nothing.
            if (lostCount <= 0)
            {
                return;
            }
            ItemCount itemCount = recipe.Result as ItemCount;
            if (itemCount != null)
            {
                AddItemLoss(entry, itemCount.ItemID, lostCount);
                return;
            }
            // A result that is neither an item count nor a tag count is not booked.
            TagCount tagCount = recipe.Result as TagCount;
            if (tagCount != null)
            {
                // Where the result is a payable resource it is listed as a lost resource,
                // otherwise in the tag breakdown.
                if (IsPayableTag(tagCount.TagID))
                {
                    entry.AddLostResource(tagCount.TagID, lostCount);
                }
                else
                {
                    entry.AddLostTag(tagCount.TagID, lostCount);
                }
            }
        }

        /// <summary>True when a recipe result's tag is one run money is paid in. Decided from the
        /// tag's own type rather than from a list kept in this file, so a new payable tag is
        /// recognised too.</summary>
        private static bool IsPayableTag(string tagID)
        {
            try
            {
                ItemTag.Type type = TagParamGetter.GetType(tagID);
                // Only Resource and Special tags count as payable; every other type goes to the
                // tag breakdown.
                return type == ItemTag.Type.Resource || type == ItemTag.Type.Special;
            }
            catch (Exception)
            {
                // Without knowing the type, the value is treated as payable.
                return true;
            }
        }

        /// <summary>Clamps a slot index to 0..2, the range of the parameter tables.</summary>
        private static int Clamp3(int slot)
        {
            // A slot outside 0..2 would index past the parameter tables.
            return slot < 0 ? 0 : slot > 2 ? 2 : slot;
        }

        /// <summary>Keeps the fraction that a slow-down leaves between two crafts.</summary>
        private static int Carry(Dictionary<Recipe, float> carried, Recipe recipe, float lost)
        {
            // A zero or negative loss leaves the carried fraction untouched and books nothing.
            // Because of this, the stored value is never negative.
            if (lost <= 0f)
            {
                return 0;
            }
            float have;
            carried.TryGetValue(recipe, out have);
            have += lost;
            // The cast truncates toward zero, and only the fractional remainder is stored. For 0.4
            // per craft the returns are 0, 0, 1 with 0.2 kept, then 0, 1 with 0.0 kept, and so on.
            int whole = (int)have;
            carried[recipe] = have - whole;
            return whole;
        }

        /// <summary>One line that says whether each tax is firing and what it should do.
        /// Paste the result when a number does not add up.</summary>
        internal static void LogCheck()
        {
            // ids and slots are parallel lists, and live slots are listed first. An effect known
            // only from an Apply is added after them with its recorded slot.
            List<string> ids = new List<string>();
            List<int> slots = new List<int>();
            TaxSlotData[] live = Slots();
            if (live != null)
            {
                for (int i = 0; i < live.Length; i++)
                {
                    ids.Add(live[i].EffectID);
                    slots.Add(i);
                }
            }
            foreach (KeyValuePair<string, int> kv in ActiveSlots)
            {
                // An id already taken from the live slots is not listed twice.
                if (!ids.Contains(kv.Key))
                {
                    ids.Add(kv.Key);
                    slots.Add(kv.Value);
                }
            }

            StringBuilder sb = new StringBuilder("[check]");
            // An empty list ends the check after a single line.
            if (ids.Count == 0)
            {
                sb.Append(" nothing applied (not in a shift?)");
                LedgerHost.Info(sb.ToString());
                return;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                sb.Append('\n').Append("  ").Append(Verdict(id))
                  .Append(' ').Append(id).Append(" slot").Append(slots[i]).Append(IsActive(id) ? "" : " [off]");
                sb.Append(" expected=").Append(Expected(id, slots[i]));
                int tries, hits;
                Tries.TryGetValue(id, out tries);
                Hits.TryGetValue(id, out hits);
                // Rates are shown only after at least one try, which avoids dividing by zero. For
                // example, 3 hits in 12 tries gives 25.0%.
                if (tries > 0)
                {
                    sb.Append(" observed=").Append(hits).Append('/').Append(tries)
                      .Append(" (").Append((100f * hits / tries).ToString("0.0")).Append("%)");
                }
            }
            LedgerHost.Info(sb.ToString());
        }

        /// <summary>o when the tax has reported something this shift, . when it is applied but quiet.</summary>
        private static string Verdict(string effectID)
        {
            // Any entry of this id holding a value counts, not only the current one.
            for (int i = 0; i < Ledger.Entries.Count; i++)
            {
                // An entry from an earlier slot of the same id also makes the verdict o.
                TaxEntry e = Ledger.Entries[i];
                if (e.EffectID != effectID)
                {
                    continue;
                }
                if (e.Points != 0 || e.ExtraHits != 0 || e.CancelledSales != 0 ||
                    e.LostResources.Count > 0 || e.Items.Count > 0 || e.LostTags.Count > 0)
                {
                    return "o";
                }
            }
            return ".";
        }

        /// <summary>The value this slot is supposed to produce, for comparison with what is seen.</summary>
        private static string Expected(string effectID, int slot)
        {
            int s = Clamp3(slot);
            switch (effectID)
            {
                case "CutLocalTag":
                    return TaxEffectParameters.CUT_LOCAL_TAG_CHANCE_PERCENTS[s] + "% of " + LocalTagTarget();
                case "CutBuffCash":
                    return TaxEffectParameters.CUT_BUFF_CASH_CHANCE_PERCENTS[s] + "% of buff cash";
                case "NoTagRandomPatron":
                    return TaxEffectParameters.NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS[s] + "% of "
                           + TaxPatronResourceCutService.TargetPatron;
                case "Centralization":
                    return TaxEffectParameters.CENTRALIZATION_DELIVERY_CANCELLATION_CHANCE_PERCENTS[s]
                           + "% of sales";
                case "HarvestRockPenalty":
                    return "toughness x" + TaxEffectParameters.HARVEST_ROCK_TOUGHNESS_MULTIPLIERS[s];
                case "HarvestTreePenalty":
                    return "toughness x" + TaxEffectParameters.HARVEST_TREE_TOUGHNESS_MULTIPLIERS[s];
                case "LongerCraft":
                    return "time x" + TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[s]
                           + " over " + TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS[s] + "s";
                case "SampleProvision":
                    return "result -> 1 when >= "
                           + TaxEffectParameters.SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS[s];
                case "ReduceTagCraftResult":
                    return "result " + TaxEffectParameters.REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS[s];
                case "ReduceItemCraftResult":
                    return "result " + TaxEffectParameters.REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS[s];
                case "SlowConveyor":
                    return "conveyor -"
                           + (TaxEffectParameters.SLOW_CONVEYOR_REDUCTION_RATES[s] * 100f) + "%";
                case "LockRandomPatron":
                    return "work speed x"
                           + TaxEffectParameters.LOCK_RANDOM_PATRON_WORK_SPEED_MULTIPLIERS[s]
                           + " on " + TaxPatronLockService.LockedPatron;
                case "FamCountPenalty":
                    return "+" + TaxEffectParameters.FAM_COUNT_PENALTIES_PER_FAM[s] + " per fam";
                case "LandCountPenalty":
                    return "+" + TaxEffectParameters.LAND_COUNT_PENALTIES_PER_LAND[s] + " per land";
                case "OrderExecutePenalty":
                    return "+" + TaxEffectParameters.ORDER_EXECUTE_PENALTIES_PER_ORDER[s] + " per order";
                case "CutBuffResource":
                    return TaxEffectParameters.CUT_BUFF_RESOURCE_CHANCE_PERCENTS[s] + "% of buff resources";
                case "LowPriceCashCut":
                    return "no cash at price <= "
                           + TaxEffectParameters.LOW_PRICE_CASH_THRESHOLDS[s];
                case "HighPriceCashCut":
                    return "no cash at price >= "
                           + TaxEffectParameters.HIGH_PRICE_CASH_THRESHOLDS[s];
                case "BlockTopSales":
                    return "top "
                           + TaxEffectParameters.BLOCK_TOP_SALES_RANK_COUNTS[s] + " blocked";
                case "ResourceDeficit":
                    return "balance -> "
                           + TaxEffectParameters.RESOURCE_DEFICIT_TARGET_BALANCES[s];
                case "ReducePactRarity":
                    return "-"
                           + TaxEffectParameters.PACT_RARITY_REDUCTION_POINTS[s] + "% rare pacts";
                default:
                    return "-";
            }
        }

        /// <summary>The tag that CutLocalTag is looking for, as a string.</summary>
        private static string LocalTagTarget()
        {
            if (_localTagTargetField == null)
            {
                return "None";
            }
            try
            {
                // The target is read from a static field, so no instance is passed.
                return _localTagTargetField.GetValue(null) as string;
            }
            catch (Exception)
            {
                return "None";
            }
        }

        /// <summary>True when the tag is the given patron's tag; false when the patron is None.</summary>
        private static bool IsTargetTag(Patron patron, string tagID)
        {
            // With no patron or an unmapped patron, no tag is the target.
            if (patron == Patron.None)
            {
                return false;
            }
            string want;
            if (!Patrons.TAG.TryGetValue(patron, out want))
            {
                return false;
            }
            return want == tagID;
        }

        internal static void AddItemLoss(TaxEntry entry, string itemID, int count)
        {
            if (string.IsNullOrEmpty(itemID) || count <= 0)
            {
                return;
            }
            // An item that cannot be looked up still adds to its count, but without a tag
            // breakdown.
            Item item = null;
            try
            {
                item = ItemDB.GetItemByID(itemID);
            }
            catch (Exception) { }

            ItemLoss loss = entry.GetItem(itemID);
            if (item == null)
            {
                loss.Count += count;
                return;
            }
            loss.Add(count, item.tag1Runtime, item.tag1CountRuntime,
                item.tag2Runtime, item.tag2CountRuntime, item.tag3Runtime, item.tag3CountRuntime);
        }

        /// <summary>How much of a tag the item being sold carries, written out as a number.
        /// 0 when the sale's item is not known.</summary>
        private static int TagAmountOfDepositItem(string tagID)
        {
            if (_depositItemID == null || _depositCount <= 0)
            {
                return 0;
            }
            Item item = null;
            try
            {
                item = ItemDB.GetItemByID(_depositItemID);
            }
            catch (Exception) { }
            if (item == null)
            {
                return 0;
            }
            // All three tag slots are summed, so an item holding the same tag twice counts both.
            // Tag1 at 3 and tag3 at 2 sold 4 times gives 20.
            int per = 0;
            if (item.tag1Runtime == tagID)
            {
                per += item.tag1CountRuntime;
            }
            if (item.tag2Runtime == tagID)
            {
                per += item.tag2CountRuntime;
            }
            if (item.tag3Runtime == tagID)
            {
                per += item.tag3CountRuntime;
            }
            return per * _depositCount;
        }

        // =====================================================================
        // Start and slots
        // =====================================================================

        /// <summary>
        /// Before <c>StartRuntime</c> the previous run's ledger is saved, then the ledger and
        /// every counter start from zero.
        /// </summary>
        [HarmonyPatch(typeof(TaxRuntimeController), "StartRuntime")]
        private static class StartRuntimePatch
        {
            private static void Prefix()
            {
                // The order matters here. Listeners run first, then the previous run is saved
                // before Reset wipes it. Only after that are the counters cleared.
                Action starting = LedgerHost.RunStarting;
                if (starting != null)
                {
                    starting();
                }
                LedgerFile.SaveRun("next run");
                Ledger.Reset();
                LedgerHost.RunPayTag = null;
                LedgerFile.MarkRunStart();
                // Dropping the cached controller makes the next lookup find the one for this run.
                _controller = null;
                // The harvest trace is written once per run.
                _loggedHarvest = false;
                Tries.Clear();
                Hits.Clear();
                ActiveSlots.Clear();
                SlotByEffect.Clear();
                BaseCountCache.Clear();
                SlowCarry.Clear();
                LockCarry.Clear();
                LastSeenCount.Clear();
                LedgerHost.Trace("[ledger] cleared for a new shift");
            }
        }

        /// <summary>
        /// Every tax effect opens its entry when the controller applies it. Each effect type's
        /// own declared <c>Apply</c> is patched.
        /// </summary>
        [HarmonyPatch]
        private static class ApplyPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return DeclaredOnTaxEffects("Apply", new Type[] { typeof(TaxEffectContext), typeof(int) });
            }

            private static void Postfix(object __instance, TaxEffectContext context, int slotIndex)
            {
                ITaxEffect e = __instance as ITaxEffect;
                if (e == null)
                {
                    return;
                }
                // A context without a modifier service keeps the one seen before.
                if (context != null && context.RecipeModifiers != null)
                {
                    _recipeModifiers = context.RecipeModifiers;
                }
                string id = e.EffectID;
                // The pay tag is taken at each Apply, after StartRuntime cleared it.
                LedgerHost.RunPayTag = LedgerHost.PayTag();
                // ActiveSlots is keyed by id, while SlotByEffect is keyed by instance. A later
                // Apply of the same id overwrites its slot.
                ActiveSlots[id] = slotIndex;
                SlotByEffect[__instance] = slotIndex;
                // The placeholder is dropped before the real entry is opened, as in Entry.
                Ledger.DropDummy();
                TaxEntry entry = Ledger.Get(id, slotIndex);

                // Only these three taxes keep a text rate. A failure to build it leaves the rate
                // unset.
                if (id == "SlowConveyor" || id == "LockRandomPatron" || id == "ReducePactRarity")
                {
                    try { entry.RateText = e.GetValueText(slotIndex); }
                    catch (Exception) { }
                }

                if (_appliedAmountField != null && __instance is RepaymentLoseCashPenaltyTaxEffectBase)
                {
                    try
                    {
                        // The applied amount replaces the points rather than adding to them, so a
                        // repeated Apply does not double them.
                        entry.Points = (int)_appliedAmountField.GetValue(__instance);
                    }
                    catch (Exception) { }
                }

                if (id == "NoTagRandomPatron")
                {
                    entry.PatronID = (int)TaxPatronResourceCutService.TargetPatron;
                }
                else if (id == "LockRandomPatron")
                {
                    entry.PatronID = (int)TaxPatronLockService.LockedPatron;
                }


                LedgerHost.Trace("[tax] apply " + id + " slot=" + slotIndex +
                    (entry.Points != 0 ? " points=" + entry.Points : ""));
            }
        }

        /// <summary>Keeps the removal in step with the apply above, so a leftover value
        /// cannot leak into the next run.</summary>
        [HarmonyPatch]
        private static class RemovePatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return DeclaredOnTaxEffects("Remove", new Type[] { typeof(TaxEffectContext) });
            }

            private static void Postfix(object __instance)
            {
                ITaxEffect e = __instance as ITaxEffect;
                if (e == null)
                {
                    return;
                }
                // Removing one instance removes its id from ActiveSlots. The trace is only written
                // when the id was present.
                if (ActiveSlots.Remove(e.EffectID))
                {
                    LedgerHost.Trace("[tax] remove " + e.EffectID);
                }
                SlotByEffect.Remove(__instance);
            }
        }

        // OrderExecutePenalty does not report through a recordable consequence. The patch reads the
        // tag count it has just charged straight off the effect.
        [HarmonyPatch(typeof(OrderExecutePenaltyTaxEffect), "AddPenalty")]
        private static class OrderPenaltyPatch
        {
            private static void Postfix(object __instance)
            {
                if (_penaltyTagField == null)
                {
                    return;
                }
                try
                {
                    TagCount penalty = _penaltyTagField.GetValue(__instance) as TagCount;
                    // A missing or non-positive tag count books nothing.
                    if (penalty == null || penalty.Count <= 0)
                    {
                        return;
                    }
                    Entry("OrderExecutePenalty").Points += penalty.Count;
                }
                catch (Exception) { }
            }
        }

        // The repayment debuff removes a negative tag count from the player. The removed amount is
        // reported as lost, spread over the open entries that hold penalty points.
        [HarmonyPatch(typeof(DebuffRelicRepaymentLoseCash), "Execute")]
        private static class RepaymentPenaltyPatch
        {
            private static void Postfix(object __instance)
            {
                if (_repayTagField == null)
                {
                    return;
                }
                TagCount penalty = null;
                try
                {
                    penalty = _repayTagField.GetValue(__instance) as TagCount;
                }
                catch (Exception) { return; }
                // Only a negative tag count is a removal; zero or a positive count is ignored.
                if (penalty == null || penalty.Count >= 0)
                {
                    return;
                }
                int removed = -penalty.Count;
                string tagID = penalty.TagID;

                // Each entry gets at most its own points of the removed amount, in order,
                // until the amount is used up.
                List<TaxEntry> open = Ledger.Entries;
                // The removed amount is shared out in ledger order, each entry taking at most its
                // own points. With 10 removed and entries holding 4, 0 and 8 points, they receive
                // 4, nothing and 6. Any amount beyond the total points is not booked.
                for (int i = 0; i < open.Count && removed > 0; i++)
                {
                    TaxEntry e = open[i];
                    if (e.Points <= 0)
                    {
                        continue;
                    }
                    int part = e.Points < removed ? e.Points : removed;
                    e.AddLostResource(tagID, part);
                    removed -= part;
                }
            }
        }

        // =====================================================================
        // Tags and resources
        // =====================================================================

        /// <summary>
        /// The patron whose resources are taken: a cancelled resource add of the target
        /// patron's tag is recorded as lost.
        /// </summary>
        [HarmonyPatch(typeof(TaxPatronResourceCutService), "ShouldCancelResourceAdd")]
        private static class PatronCutPatch
        {
            private static void Postfix(bool __result, string tagID, int actualDelta)
            {
                // This is read by the record-cut postfix to avoid booking the same cancelled add
                // under two taxes.
                _patronCutHit = __result;
                // Only queries about the target patron's tag count as tries. Other tags would
                // dilute the observed rate.
                if (IsTargetTag(TaxPatronResourceCutService.TargetPatron, tagID))
                {
                    Count("NoTagRandomPatron", __result);
                }
                if (!__result)
                {
                    return;
                }
                TaxEntry entry = Entry("NoTagRandomPatron");
                entry.AddLostResource(tagID, actualDelta);
                entry.PatronID = (int)TaxPatronResourceCutService.TargetPatron;
            }
        }

        // RecordCutService fires for several taxes; the resource-record patch covers the ones
        // that ask the same question about the Cash and non-Cash buff totals.
        [HarmonyPatch(typeof(TaxResourceRecordCutService), "ShouldCancelResourceAdd")]
        private static class BuffCashCutPatch
        {
            /// <summary>
            /// The flag is cleared at the start of each record-cut query. That way it only reflects
            /// a patron cut decided between this prefix and the postfix below.
            /// </summary>
            private static void Prefix()
            {
                _patronCutHit = false;
            }

            private static void Postfix(bool __result, string tagID, int actualDelta,
                StatsCashReason statsCashReason)
            {
                string id = tagID == "Cash" ? "CutBuffCash" : "CutBuffResource";
                // Only positive buff-sourced adds count as tries, so the observed rate compares
                // with the buff cut chance. The loss is still booked for any cancelled add.
                if (actualDelta > 0 && statsCashReason == StatsCashReason.BUFF_TAG)
                {
                    // A cut the patron tax already took counts as a try but not as a hit for the
                    // buff tax.
                    Count(id, __result && !_patronCutHit);
                }
                if (!__result || _patronCutHit)
                {
                    // A cut already booked by the patron tax is not written again here.
                    return;
                }
                Entry(id).AddLostResource(tagID, actualDelta);
            }
        }

        [HarmonyPatch(typeof(TaxResourceRecordCutService), "ShouldCancelSaleTag")]
        private static class SaleTagCutPatch
        {
            private static void Postfix(bool __result, string tagID)
            {
                // Only queries about the current local tag target count as tries for the observed
                // rate.
                if (tagID == LocalTagTarget())
                {
                    Count("CutLocalTag", __result);
                }
                if (!__result)
                {
                    return;
                }
                TaxEntry entry = Entry("CutLocalTag");
                // The cancellation is all or nothing, so what the customer did not pay is
                // what the sold item carried of this tag.
                entry.AddLostResource(tagID, TagAmountOfDepositItem(tagID));
            }
        }

        // =====================================================================
        // Items and sales
        // =====================================================================

        [HarmonyPatch(typeof(TaxDeliveryCancellationService), "ShouldCancelDelivery")]
        private static class DeliveryCancelPatch
        {
            private static void Postfix(bool __result, bool isDirectDeliveryBoxSale)
            {
                // Only sales that are not direct delivery-box sales count as Centralization tries.
                if (!isDirectDeliveryBoxSale)
                {
                    Count("Centralization", __result);
                }
                // Without a known deposit item the cancellation still counts as a hit, but nothing
                // is booked. This is because the item and count are unknown.
                if (!__result || _depositItemID == null)
                {
                    return;
                }
                TaxEntry entry = Entry("Centralization");
                entry.CancelledSales++;
                AddItemLoss(entry, _depositItemID, _depositCount);
            }
        }

        [HarmonyPatch(typeof(TaxSaleRestrictionService), "ShouldCancelSale")]
        private static class SaleRestrictionPatch
        {
            private static void Postfix(bool __result, string itemID)
            {
                Count("BlockTopSales", __result);
                if (!__result || string.IsNullOrEmpty(itemID))
                {
                    return;
                }
                TaxEntry entry = Entry("BlockTopSales");
                entry.CancelledSales++;
                // When the deposit count is unknown, one item is assumed.
                AddItemLoss(entry, itemID, _depositCount > 0 ? _depositCount : 1);
            }
        }

        [HarmonyPatch(typeof(TaxCashPriceCutService), "ShouldCancelSaleTag")]
        private static class CashPriceCutPatch
        {
            private static void Postfix(bool __result, string originalTag, int price, string recordedTag)
            {
                // Only a sale whose tag is Cash both before and after recording is a cash price
                // cut. Any other tag is ignored before counting.
                if (originalTag != "Cash" || recordedTag != "Cash")
                {
                    return;
                }
                // The same call serves both price cuts, so the tax is recognised by which one
                // is active this shift.
                string id = IsActive("LowPriceCashCut") ? "LowPriceCashCut"
                          : IsActive("HighPriceCashCut") ? "HighPriceCashCut" : null;
                if (id == null)
                {
                    return;
                }
                Count(id, __result);
                // A zero or negative price is counted as a try but books no loss.
                if (!__result || price <= 0)
                {
                    return;
                }
                TaxEntry entry = Entry(id);
                int n = _depositCount > 0 ? _depositCount : 1;
                if (_depositItemID != null)
                {
                    // Recorded against the sold item with a Cash tag, in the same shape as the
                    // other item-attributed taxes.
                    entry.GetItem(_depositItemID).Add(n, "Cash", price,
                        "None", 0, "None", 0);
                }
                else
                {
                    // With no known item the loss is the flat total, price * n; 3 items at 30 give
                    // 90 Cash.
                    entry.AddLostResource("Cash", price * n);
                }
            }
        }

        /// <summary>
        /// Snapshots the common recordable tag counts before the deficit tax applies and records
        /// every drop as a lost resource.
        /// </summary>
        [HarmonyPatch(typeof(ResourceDeficitTaxEffect), "Apply")]
        private static class ResourceDeficitPatch
        {
            /// <summary>
            /// The prefix's __state reaches the postfix through Harmony. It stays null when there
            /// is no recorder, and the postfix then does nothing.
            /// </summary>
            private static void Prefix(TaxEffectContext context, out Dictionary<string, int> __state)
            {
                __state = null;
                ResourceTagsRecorder recorder = context != null ? context.ResourceTagsRecorder : null;
                if (recorder == null)
                {
                    return;
                }
                __state = new Dictionary<string, int>();
                // Only the common recordable tags are compared. A drop in any other tag is not
                // seen, and a tag whose read fails is left out of the snapshot.
                foreach (string t in RecordableTags.COMMON)
                {
                    try { __state[t] = recorder.GetCount(t); }
                    catch (Exception) { }
                }
            }

            private static void Postfix(TaxEffectContext context, Dictionary<string, int> __state)
            {
                ResourceTagsRecorder recorder = context != null ? context.ResourceTagsRecorder : null;
                if (recorder == null || __state == null)
                {
                    return;
                }
                // The exact per-tag shortfall, read from the balance.
                foreach (KeyValuePair<string, int> kv in __state)
                {
                    int after;
                    try { after = recorder.GetCount(kv.Key); }
                    catch (Exception) { continue; }
                    // Only decreases are booked; a tag that rose or stayed the same adds nothing.
                    if (after < kv.Value)
                    {
                        Entry("ResourceDeficit").AddLostResource(kv.Key, kv.Value - after);
                    }
                }
            }
        }

        /// <summary>
        /// Which item the current sale is depositing, so the cancelled sale queries can be
        /// attributed to it and to how many were sold.
        /// </summary>
        [HarmonyPatch(typeof(DeliveryDepositor), "DepositInternal")]
        private static class DepositInternalPatch
        {
            /// <summary>
            /// The prefix and postfix bracket DepositInternal. The sold item and count are set only
            /// while it runs, so the sale queries below see them only during a deposit.
            /// </summary>
            private static void Prefix(ItemCount itemCount)
            {
                if (itemCount == null)
                {
                    _depositItemID = null;
                    _depositCount = 0;
                    return;
                }
                _depositItemID = itemCount.ItemID;
                _depositCount = itemCount.Count;
            }

            /// <summary>
            /// Clearing afterwards stops a later query outside a sale from being booked against the
            /// previous item.
            /// </summary>
            private static void Postfix()
            {
                _depositItemID = null;
                _depositCount = 0;
            }
        }

        // =====================================================================
        // Recipes, harvest and utilities
        // =====================================================================

        /// <summary>
        /// Records what the result and speed taxes took off a finished craft. Only a craft for
        /// which <c>TryExecuteCraft</c> returned true is counted. The shortfall of the current
        /// result count below the recipe's base count goes to the active result tax; a slowed
        /// craft and a craft at the locked patron's Fam add the output lost to the slower
        /// speed, carried over in fractions between crafts.
        /// </summary>
        [HarmonyPatch(typeof(CrafterFamObjectBase), "TryExecuteCraft")]
        private static class CraftPatch
        {
            private static void Postfix(bool __result, CrafterFamObjectBase __instance)
            {
                // Only a craft that actually ran is counted.
                if (!__result || __instance == null)
                {
                    return;
                }
                Recipe recipe = __instance.OnGoingRecipe;
                if (recipe == null || recipe.Result == null)
                {
                    return;
                }
                // produced holds the craft's result count after every modifier. It is the number of
                // units that were produced, and it scales the slow-down losses below.
                int produced = recipe.Result.Count;
                // residue is how far the modified result fell below the base count; base 5 with a
                // current count of 3 books 2 units to the active result tax. When no snapshot
                // exists, the base equals the current count, so nothing is booked.
                int residue = BaseResultCount(recipe) - produced;
                if (residue > 0)
                {
                    string cut = ActiveResultCutTax();
                    if (cut != null)
                    {
                        AddResultLoss(Entry(cut), recipe, residue);
                    }
                }
                // The loss is booked only while LongerCraft is active and the recipe's effective
                // time is above its own time at this crafter's speed.
                if (produced > 0 && IsActive("LongerCraft") &&
                    IsSlowedNow(__instance, recipe))
                {
                    // The extra output lost to a longer require time is count * (m - 1). With m =
                    // 1.5 and a result of 4, 2 units go per craft. Fractions are kept in SlowCarry
                    // until they make a whole unit.
                    float m = TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[
                        Clamp3(SlotOf("LongerCraft"))];
                    AddResultLoss(Entry("LongerCraft"), recipe, Carry(SlowCarry, recipe, produced * (m - 1f)));
                }
                // At a work speed multiplier s, the lost output per finished result is 1/s - 1.
                if (produced > 0 && IsActive("LockRandomPatron") &&
                    IsLockedFam(__instance))
                {
                    float s = LockRandomPatronTaxEffect.GetWorkSpeedMultiplier(
                        Clamp3(SlotOf("LockRandomPatron")));
                    // A multiplier of 0 or below would make 1/s divide by zero or give a negative
                    // loss, so it is skipped. With s = 0.8 and 4 results, 4 * 0.25 = 1 unit per
                    // craft.
                    if (s > 0f)
                    {
                        AddResultLoss(Entry("LockRandomPatron"), recipe,
                            Carry(LockCarry, recipe, produced * (1f / s - 1f)));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(TakenDamageCalculator), "CheckProduceTimes")]
        private static class HarvestPatch
        {
            private static void Postfix(int __result, TakenDamageCalculator __instance)
            {
                // A check that produced nothing, or an unreadable _prop, books no hits.
                if (__result <= 0 || _propField == null)
                {
                    return;
                }
                try
                {
                    HarvestablePropertyKeeper keeper =
                        _propField.GetValue(__instance) as HarvestablePropertyKeeper;
                    if (keeper == null)
                    {
                        return;
                    }
                    HarvestableParameters p = keeper.GetParameters();
                    if (p == null)
                    {
                        return;
                    }
                    // Steps are the extra toughness per produced item. A toughness raised from 3
                    // to 5 with 2 items produced books 4 extra hits.
                    int steps = p.GetEffectiveToughness() - p.Toughness;
                    if (steps <= 0)
                    {
                        return;
                    }
                    // The penalty is chosen by harvestable type.
                    string id = HarvestableDB.IsTypeRock(p.Type) ? "HarvestRockPenalty"
                              : HarvestableDB.IsTypePlant(p.Type) ? "HarvestTreePenalty" : null;
                    // A type that is neither rock nor plant, or a penalty that is not active, adds
                    // nothing.
                    if (id == null || !IsActive(id))
                    {
                        return;
                    }
                    Entry(id).ExtraHits += steps * __result;
                    // Only the first booked harvest of a run is traced, to keep the log short.
                    if (!_loggedHarvest)
                    {
                        _loggedHarvest = true;
                        LedgerHost.Trace("[harvest] " + p.Type + " toughness " + p.Toughness +
                            " -> " + p.GetEffectiveToughness() + " (+" + steps + " per item)");
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
