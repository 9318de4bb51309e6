// Stand-in for the game's tax system (namespace Tax): the run's tax slots, the effects that the
// controller applies, and the services the game asks before it adds a resource, sells or
// delivers. Each decides from its inputs, the applied effects and the parameter tables (a chance
// of 100 always fires, 0 never). Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BaseSystem;
using Items.Craft;
using Items.Tag;
using Items.ValueCountSettings;
using UnityEngine;

namespace Tax
{
    public interface ITaxEffect
    {
        string EffectID { get; }
        string GetValueText(int slotIndex);
    }

    public static class TaxEffectParameters
    {
        public static int[] BLOCK_TOP_SALES_RANK_COUNTS = { 1, 2, 3 };
        public static int[] CENTRALIZATION_DELIVERY_CANCELLATION_CHANCE_PERCENTS = { 10, 20, 30 };
        public static int[] CUT_BUFF_CASH_CHANCE_PERCENTS = { 10, 20, 30 };
        public static int[] CUT_BUFF_RESOURCE_CHANCE_PERCENTS = { 10, 20, 30 };
        public static int[] CUT_LOCAL_TAG_CHANCE_PERCENTS = { 10, 20, 30 };
        public static int[] FAM_COUNT_PENALTIES_PER_FAM = { 100, 160, 220 };
        public static float[] HARVEST_ROCK_TOUGHNESS_MULTIPLIERS = { 1.5f, 2f, 3f };
        public static float[] HARVEST_TREE_TOUGHNESS_MULTIPLIERS = { 1.5f, 2f, 3f };
        public static int[] HIGH_PRICE_CASH_THRESHOLDS = { 500, 300, 100 };
        public static int[] LAND_COUNT_PENALTIES_PER_LAND = { 500, 800, 1200 };
        public static float[] LOCK_RANDOM_PATRON_WORK_SPEED_MULTIPLIERS = { 0.8f, 0.6f, 0.5f };
        public static float[] LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS = { 1.25f, 1.5f, 2f };
        public static float[] LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS = { 10f, 5f, 2f };
        public static int[] LOW_PRICE_CASH_THRESHOLDS = { 5, 10, 20 };
        public static int[] NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS = { 10, 20, 30 };
        public static int[] ORDER_EXECUTE_PENALTIES_PER_ORDER = { 300, 500, 800 };
        public static int[] PACT_RARITY_REDUCTION_POINTS = { 10, 20, 30 };
        public static int[] REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS = { -1, -2, -3 };
        public static int[] REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS = { -1, -2, -3 };
        public static int[] RESOURCE_DEFICIT_TARGET_BALANCES = { 0, -100, -500 };
        public static int[] SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS = { 5, 3, 2 };
        public static float[] SLOW_CONVEYOR_REDUCTION_RATES = { 0.3f, 0.6f, 0.9f };

        // The game's dice: a number from 0 to 99.
        public static System.Random Dice = new System.Random(1);
        internal static bool Roll(int percent) => Dice.Next(100) < percent;
    }

    public class TaxSlotData
    {
        public string EffectID { get; set; }
    }

    // What the applied effects share for the run: the recorder, the recipes and the services.
    public class TaxEffectContext
    {
        public static TaxEffectContext Current { get; internal set; }
        public readonly Dictionary<string, int> AppliedSlots = new Dictionary<string, int>();
        public ResourceTagsRecorder ResourceTagsRecorder { get; set; } = new ResourceTagsRecorder();
        public RecipeTemporaryModifierService RecipeModifiers { get; set; } = new RecipeTemporaryModifierService();
        public readonly List<Recipe> Recipes = new List<Recipe>();
        public int FamCount, LandCount;
        public readonly TaxPatronResourceCutService PatronCut = new TaxPatronResourceCutService();
        public readonly TaxResourceRecordCutService RecordCut;
        public readonly TaxDeliveryCancellationService DeliveryCancellation = new TaxDeliveryCancellationService();
        public readonly TaxSaleRestrictionService SaleRestriction = new TaxSaleRestrictionService();
        public readonly TaxCashPriceCutService CashPriceCut = new TaxCashPriceCutService();

        public TaxEffectContext() { RecordCut = new TaxResourceRecordCutService(PatronCut); }

        // The slot an effect is applied in this run, or -1.
        public static int SlotOf(string effectID) =>
            effectID != null && Current != null && Current.AppliedSlots.TryGetValue(effectID, out int slot) ? slot : -1;
    }

    // Holds the run's three tax slots and applies the effect of a slot when the game reaches it.
    public class TaxRuntimeController : MonoBehaviour
    {
        private TaxSlotData[] _cachedSlots = new TaxSlotData[0];
        private TaxEffectContext _context;
        private string _activeEffectID;
        private readonly List<TaxEffect> _applied = new List<TaxEffect>();

        public TaxEffectContext Context => _context;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRuntime()
        {
            foreach (TaxEffect e in _applied) e.Remove(_context);
            _applied.Clear();
            _activeEffectID = null;
            _context = new TaxEffectContext();
            TaxEffectContext.Current = _context;
        }

        public void SetSlots(params string[] effectIDs) =>
            _cachedSlots = Array.ConvertAll(effectIDs, id => new TaxSlotData { EffectID = id });

        public void ApplySlot(int slotIndex)
        {
            TaxEffect effect = TaxEffect.Create(_cachedSlots[slotIndex].EffectID);
            effect.Apply(_context, slotIndex);
            _applied.Add(effect);
            _activeEffectID = effect.EffectID;
        }
    }

    // An effect that needs nothing but being applied: the services read it from the context.
    public class TaxEffect : ITaxEffect
    {
        public TaxEffect(string effectID) { EffectID = effectID; }
        public string EffectID { get; }

        public static TaxEffect Create(string id)
        {
            switch (id)
            {
                case "FamCountPenalty": return new FamCountPenaltyTaxEffect();
                case "LandCountPenalty": return new LandCountPenaltyTaxEffect();
                case "OrderExecutePenalty": return new OrderExecutePenaltyTaxEffect();
                case "ResourceDeficit": return new ResourceDeficitTaxEffect();
                case "LockRandomPatron": return new LockRandomPatronTaxEffect();
                case "SampleProvision":
                case "ReduceItemCraftResult":
                case "ReduceTagCraftResult": return new CraftResultTaxEffect(id);
                default: return new TaxEffect(id);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Apply(TaxEffectContext context, int slotIndex) => context.AppliedSlots[EffectID] = slotIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Remove(TaxEffectContext context) => context.AppliedSlots.Remove(EffectID);

        public virtual string GetValueText(int slotIndex)
        {
            switch (EffectID)
            {
                case "SlowConveyor": return "-" + Mathf.RoundToInt(TaxEffectParameters.SLOW_CONVEYOR_REDUCTION_RATES[slotIndex] * 100f) + "%";
                case "ReducePactRarity": return "-" + TaxEffectParameters.PACT_RARITY_REDUCTION_POINTS[slotIndex] + "%";
                default: return "";
            }
        }
    }

    public class LockRandomPatronTaxEffect : TaxEffect
    {
        public LockRandomPatronTaxEffect() : base("LockRandomPatron") { }
        public static float GetWorkSpeedMultiplier(int slotIndex) => TaxEffectParameters.LOCK_RANDOM_PATRON_WORK_SPEED_MULTIPLIERS[slotIndex];
        public override string GetValueText(int slotIndex) => "x" + GetWorkSpeedMultiplier(slotIndex);
    }

    // Result taxes: SampleProvision cuts a result of at least the threshold to 1; the others lower
    // item or tag results by a delta, never below 1.
    public class CraftResultTaxEffect : TaxEffect
    {
        public CraftResultTaxEffect(string id) : base(id) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            context.AppliedSlots[EffectID] = slotIndex;
            foreach (Recipe recipe in context.Recipes)
            {
                int count = recipe.Result.Count;
                if (EffectID == "SampleProvision" && count >= TaxEffectParameters.SAMPLE_PROVISION_RESULT_COUNT_THRESHOLDS[slotIndex]) count = 1;
                else if (EffectID == "ReduceItemCraftResult" && recipe.Result is ItemCount) count = Math.Max(1, count + TaxEffectParameters.REDUCE_ITEM_CRAFT_RESULT_COUNT_DELTAS[slotIndex]);
                else if (EffectID == "ReduceTagCraftResult" && recipe.Result is TagCount) count = Math.Max(1, count + TaxEffectParameters.REDUCE_TAG_CRAFT_RESULT_COUNT_DELTAS[slotIndex]);
                if (count != recipe.Result.Count) context.RecipeModifiers.SetResultCount(recipe, count);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Remove(TaxEffectContext context)
        {
            context.AppliedSlots.Remove(EffectID);
            context.RecipeModifiers.RestoreAll();
        }
    }

    // The repayment taxes: a penalty per fam or per land, charged at the next repayment.
    public abstract class RepaymentLoseCashPenaltyTaxEffectBase : TaxEffect
    {
        private int _appliedAmount;
        protected RepaymentLoseCashPenaltyTaxEffectBase(string id) : base(id) { }
        protected abstract int Amount(TaxEffectContext context, int slotIndex);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            context.AppliedSlots[EffectID] = slotIndex;
            _appliedAmount = Amount(context, slotIndex);
        }
    }

    public class FamCountPenaltyTaxEffect : RepaymentLoseCashPenaltyTaxEffectBase
    {
        public FamCountPenaltyTaxEffect() : base("FamCountPenalty") { }
        protected override int Amount(TaxEffectContext context, int slotIndex) => context.FamCount * TaxEffectParameters.FAM_COUNT_PENALTIES_PER_FAM[slotIndex];
    }

    public class LandCountPenaltyTaxEffect : RepaymentLoseCashPenaltyTaxEffectBase
    {
        public LandCountPenaltyTaxEffect() : base("LandCountPenalty") { }
        protected override int Amount(TaxEffectContext context, int slotIndex) => context.LandCount * TaxEffectParameters.LAND_COUNT_PENALTIES_PER_LAND[slotIndex];
    }

    // Each executed order charges a penalty in the run's pay tag.
    public class OrderExecutePenaltyTaxEffect : TaxEffect
    {
        private TagCount _penaltyTagCount;
        private int _slot;
        public OrderExecutePenaltyTaxEffect() : base("OrderExecutePenalty") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            context.AppliedSlots[EffectID] = slotIndex;
            _slot = slotIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPenalty()
        {
            _penaltyTagCount = new TagCount { TagID = "Cash", Count = TaxEffectParameters.ORDER_EXECUTE_PENALTIES_PER_ORDER[_slot] };
        }
    }

    // Pulls every common resource above the target balance down to it.
    public class ResourceDeficitTaxEffect : TaxEffect
    {
        public ResourceDeficitTaxEffect() : base("ResourceDeficit") { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Apply(TaxEffectContext context, int slotIndex)
        {
            context.AppliedSlots[EffectID] = slotIndex;
            int target = TaxEffectParameters.RESOURCE_DEFICIT_TARGET_BALANCES[slotIndex];
            foreach (string tag in RecordableTags.COMMON)
                if (context.ResourceTagsRecorder.GetCount(tag) > target) context.ResourceTagsRecorder.Counts[tag] = target;
        }
    }

    public static class TaxPatronLockService
    {
        public static Patron LockedPatron { get; set; }
    }

    public class TaxPatronResourceCutService
    {
        public static Patron TargetPatron { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelResourceAdd(string tagID, int actualDelta)
        {
            int slot = TaxEffectContext.SlotOf("NoTagRandomPatron");
            return slot >= 0 && actualDelta > 0 && Patrons.TAG.TryGetValue(TargetPatron, out string tag) && tag == tagID
                && TaxEffectParameters.Roll(TaxEffectParameters.NO_TAG_RANDOM_PATRON_CHANCE_PERCENTS[slot]);
        }
    }

    public class TaxResourceRecordCutService
    {
        // The tag CutLocalTag takes from sales this run.
        public static string _localTagTargetID = "None";
        private readonly TaxPatronResourceCutService _patronCut;
        public TaxResourceRecordCutService(TaxPatronResourceCutService patronCut) { _patronCut = patronCut; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelResourceAdd(string tagID, int actualDelta, StatsCashReason statsCashReason)
        {
            if (_patronCut.ShouldCancelResourceAdd(tagID, actualDelta)) return true;
            if (actualDelta <= 0 || statsCashReason != StatsCashReason.BUFF_TAG) return false;
            string id = tagID == "Cash" ? "CutBuffCash" : "CutBuffResource";
            int slot = TaxEffectContext.SlotOf(id);
            int[] chance = id == "CutBuffCash" ? TaxEffectParameters.CUT_BUFF_CASH_CHANCE_PERCENTS : TaxEffectParameters.CUT_BUFF_RESOURCE_CHANCE_PERCENTS;
            return slot >= 0 && TaxEffectParameters.Roll(chance[slot]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelSaleTag(string tagID)
        {
            int slot = TaxEffectContext.SlotOf("CutLocalTag");
            return slot >= 0 && tagID == _localTagTargetID && TaxEffectParameters.Roll(TaxEffectParameters.CUT_LOCAL_TAG_CHANCE_PERCENTS[slot]);
        }
    }

    public class TaxDeliveryCancellationService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelDelivery(bool isDirectDeliveryBoxSale)
        {
            int slot = TaxEffectContext.SlotOf("Centralization");
            return slot >= 0 && !isDirectDeliveryBoxSale && TaxEffectParameters.Roll(TaxEffectParameters.CENTRALIZATION_DELIVERY_CANCELLATION_CHANCE_PERCENTS[slot]);
        }
    }

    public class TaxSaleRestrictionService
    {
        // The run's best-selling items, best first.
        public readonly List<string> TopSales = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelSale(string itemID)
        {
            int slot = TaxEffectContext.SlotOf("BlockTopSales");
            int rank = TopSales.IndexOf(itemID);
            return slot >= 0 && rank >= 0 && rank < TaxEffectParameters.BLOCK_TOP_SALES_RANK_COUNTS[slot];
        }
    }

    public class TaxCashPriceCutService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ShouldCancelSaleTag(string originalTag, int price, string recordedTag)
        {
            if (recordedTag != "Cash") return false;
            int low = TaxEffectContext.SlotOf("LowPriceCashCut"), high = TaxEffectContext.SlotOf("HighPriceCashCut");
            return (low >= 0 && price <= TaxEffectParameters.LOW_PRICE_CASH_THRESHOLDS[low])
                || (high >= 0 && price >= TaxEffectParameters.HIGH_PRICE_CASH_THRESHOLDS[high]);
        }
    }

    public static class TaxRecipeCraftTimeService
    {
        // LongerCraft stretches recipes that take longer than its threshold.
        public static float GetEffectiveRequireTime(Recipe recipe, float workSpeedPerSec)
        {
            int slot = TaxEffectContext.SlotOf("LongerCraft");
            if (slot < 0 || recipe.RequireTime <= TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_THRESHOLDS[slot]) return recipe.RequireTime;
            return recipe.RequireTime * TaxEffectParameters.LONGER_CRAFT_REQUIRE_TIME_MULTIPLIERS[slot];
        }
    }
}
