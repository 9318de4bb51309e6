// Stand-in for the game's own assemblies: its enums, its lookups (texts, names, sprites, recipes,
// patrons), which answer from small in-memory tables that the host or a test fills, and the
// run-time parts that the tax hooks patch, with small bodies that decide from their inputs and the
// public state here. Not the game: a missing entry answers null (or false), and missing art is a
// blank sprite that the host names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Fams;
using Items.Craft;
using Items.Tag;
using Items.ValueCountSettings;
using Tax;

namespace BaseSystem
{
    public static class BuildDefinition
    {
        public static string RunHistoryDirectory = "RunHistory";
        public static string GetRunHistoryDirectoryPath() => RunHistoryDirectory;
    }

    public enum Patron { None = 0, Amber = 1, Basil = 2, Cobalt = 3, Dahlia = 4, Ember = 5, Fennel = 6, Garnet = 7, Hazel = 8 }

    public enum StatsCashReason { NONE, SALE, BUFF_TAG, REPAYMENT }

    public static class Patrons
    {
        public static readonly Dictionary<Patron, EditIfFamAdd.FamType> FAM = new Dictionary<Patron, EditIfFamAdd.FamType>();
        public static readonly Dictionary<Patron, string> TAG = new Dictionary<Patron, string>();
        public static readonly Dictionary<Patron, Sprite> Faces = new Dictionary<Patron, Sprite>();
        public static Sprite GetFaceIcon(Patron patron) => Faces.TryGetValue(patron, out Sprite s) ? s : null;
    }
}

namespace GameState
{
    public enum Difficulty { Apprentice = 1, Journeyman = 2, Expert = 3, Master = 10, Legend = 11 }

    public class GameStateManager
    {
        public static GameStateManager Instance { get; set; }
        public WinCondition WinCondition = new WinCondition();
        public WinCondition GetWinCondition() => WinCondition;
    }

    public class WinCondition
    {
        public static readonly Dictionary<Difficulty, int> Targets = new Dictionary<Difficulty, int>();
        public string TargetTag = "Cash";
        public static int CalcTargetProgress(Difficulty difficulty) => Targets.TryGetValue(difficulty, out int n) ? n : 0;
        public string GetTargetTag() => TargetTag;
    }
}

namespace Utility.SaveData
{
    public static class ApplicationStorageContext
    {
        // Set by the host: the game's data folder.
        public static string PersistentDataRoot { get; set; }
    }
}

namespace Utility.LWFApp
{
    public static class LWFColors
    {
        public static Color BLACK_COLOR = new Color(0.08f, 0.08f, 0.1f, 1f);
        public static Color WHITE_COLOR = new Color(1f, 1f, 1f, 1f);
        public static Color DESC_COLOR = new Color(0.7f, 0.7f, 0.7f, 1f);
        public static Color HEADER_COLOR = new Color(0.87f, 0.74f, 0.28f, 1f);
        public static Color RED_COLOR = new Color(0.95f, 0.35f, 0.35f, 1f);
        public static Color ORANGE_COLOR = new Color(1f, 0.6f, 0.2f, 1f);
    }
}

namespace Utility.Localization
{
    using BaseSystem;
    using GameState;
    using Harvestable;

    // Texts by "Kind.key": Message, Difficulty, Mission, Tax, Patron, Character, Harvestable, MapObject, Pact.
    public static class LocalizedTextGetter
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        private static string Get(string kind, string key) => Texts.TryGetValue(kind + "." + key, out string s) ? s : null;
        public static string GetMessageData(string key) => Get("Message", key);
        public static string GetDifficultyName(Difficulty difficulty) => Get("Difficulty", difficulty.ToString());
        public static string GetSpecialMissionData(string id) => Get("Mission", id);
        public static string GetTaxData(string id) => Get("Tax", id);
        public static string GetPatronName(Patron patron) => Get("Patron", patron.ToString());
        public static string GetCharacterData(CrafterKind kind) => Get("Character", kind.ToString());
        public static string GetCharacterData(EditIfFamAdd.FamType fam) => Get("Character", fam.ToString());
        public static string GetHarvestableData(HarvestableType type, bool plural) => Get("Harvestable", type.ToString());
        public static string GetMapObjectData(string key) => Get("MapObject", key);
        public static string GetPactData(string key) => Get("Pact", key);
    }
}

namespace Fams
{
    public class EditIfFamAdd
    {
        public enum FamType
        {
            None = 0, Worker = 1, Smith = 2, Alchemist = 3, Cook = 4, Farmer = 5, Miner = 6, Lumberjack = 7, Courier = 8,
            Merchant = 103, Banker = 104
        }
    }

    public static class FamTypes
    {
        public static readonly Dictionary<string, EditIfFamAdd.FamType> CATALYST_FAM = new Dictionary<string, EditIfFamAdd.FamType>();
        public static readonly Dictionary<EditIfFamAdd.FamType, Sprite> Faces = new Dictionary<EditIfFamAdd.FamType, Sprite>();
        public static Sprite GetFaceIcon(EditIfFamAdd.FamType fam) => Faces.TryGetValue(fam, out Sprite s) ? s : null;

        // A crafter and a summon tag name their fam.
        public static EditIfFamAdd.FamType GetFamTypeFromCrafterKind(CrafterKind kind) => GetFamTypeFromTagID(kind.ToString());

        public static EditIfFamAdd.FamType GetFamTypeFromTagID(string tagID) =>
            Enum.TryParse(tagID, out EditIfFamAdd.FamType fam) && Enum.IsDefined(typeof(EditIfFamAdd.FamType), fam) ? fam : EditIfFamAdd.FamType.None;
    }
}

namespace Enchant
{
    public static class EnchantCatalog
    {
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        public static string GetName(string id) => Names.TryGetValue(id, out string s) ? s : null;
    }
}

namespace Input.PlayerAction
{
    public class PlayerActionMap
    {
        public static PlayerActionMap Instance { get; set; }
        public UnityEngine.InputSystem.InputAction Move = new UnityEngine.InputSystem.InputAction();
        public UnityEngine.InputSystem.InputAction GetMoveAction() => Move;
    }
}

namespace UI
{
    public class FaceIconCatalog : UnityEngine.Object
    {
        public readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public bool TryGet(string iconName, ref Sprite sprite)
        {
            if (iconName == null || !Icons.TryGetValue(iconName, out Sprite found)) return false;
            sprite = found;
            return true;
        }
    }
}

namespace UI.InGameDialogue
{
    using BaseSystem;

    public class InGameDialogueDefinition
    {
        public string UtageIconName { get; set; }
    }

    public static class InGameDialogueMaster
    {
        // By usage and patron; Patron.None answers for every patron.
        public static readonly Dictionary<(string, Patron), InGameDialogueDefinition> Definitions = new Dictionary<(string, Patron), InGameDialogueDefinition>();

        public static bool TryGetByUsage(string usage, Patron patron, out InGameDialogueDefinition definition) =>
            Definitions.TryGetValue((usage, patron), out definition) || Definitions.TryGetValue((usage, Patron.None), out definition);
    }
}

namespace Harvestable
{
    public enum HarvestableType { None = 0, Tree = 1, Bush = 2, Flower = 3, Rock = 10, Ore = 11, Crystal = 12 }

    public class HarvestableDB
    {
        public static HarvestableDB Instance { get; set; }
        public readonly Dictionary<HarvestableType, Sprite> Icons = new Dictionary<HarvestableType, Sprite>();
        public Sprite GetIcon(HarvestableType type) => Icons.TryGetValue(type, out Sprite s) ? s : null;
        public static bool IsTypeRock(HarvestableType type) => type >= HarvestableType.Rock;
        public static bool IsTypePlant(HarvestableType type) => type > HarvestableType.None && type < HarvestableType.Rock;
    }

    public class HarvestableParameters
    {
        public HarvestableType Type { get; set; }
        public int Toughness { get; set; }

        // The harvest taxes raise rocks' or plants' toughness while they are applied.
        public int GetEffectiveToughness()
        {
            string id = HarvestableDB.IsTypeRock(Type) ? "HarvestRockPenalty" : HarvestableDB.IsTypePlant(Type) ? "HarvestTreePenalty" : null;
            int slot = TaxEffectContext.SlotOf(id);
            if (slot < 0) return Toughness;
            float[] m = id == "HarvestRockPenalty" ? TaxEffectParameters.HARVEST_ROCK_TOUGHNESS_MULTIPLIERS : TaxEffectParameters.HARVEST_TREE_TOUGHNESS_MULTIPLIERS;
            return (int)Math.Ceiling(Toughness * m[slot]);
        }
    }

    public class HarvestablePropertyKeeper
    {
        private readonly HarvestableParameters _parameters;
        public HarvestablePropertyKeeper(HarvestableParameters parameters) { _parameters = parameters; }
        public HarvestableParameters GetParameters() => _parameters;
    }
}

namespace Harvestable.HarvestableManagerHelper
{
    // Hits taken by one harvestable; every effective-toughness worth of hits produces one item.
    public class TakenDamageCalculator
    {
        private readonly HarvestablePropertyKeeper _prop;
        public int Damage;
        public TakenDamageCalculator(HarvestablePropertyKeeper prop) { _prop = prop; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public int CheckProduceTimes()
        {
            int per = Math.Max(1, _prop.GetParameters().GetEffectiveToughness());
            int times = Damage / per;
            Damage -= times * per;
            return times;
        }
    }
}

namespace Items.ValueCountSettings
{
    public class ValueCount { public int Count { get; set; } }
    public class ItemCount : ValueCount { public string ItemID { get; set; } }
    public class TagCount : ValueCount { public string TagID { get; set; } }
}

namespace Items
{
    public class Item
    {
        public string tag1Runtime = "None", tag2Runtime = "None", tag3Runtime = "None";
        public int tag1CountRuntime, tag2CountRuntime, tag3CountRuntime;
    }

    public static class ItemDB
    {
        public static readonly Dictionary<string, Item> Items = new Dictionary<string, Item>();
        public static Item GetItemByID(string id) => Items.TryGetValue(id, out Item item) ? item : null;
    }

    public static class ItemParamGetter
    {
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        public static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        public static bool HasItem(string id) => id != null && Names.ContainsKey(id);
        public static string GetName(string id) => Names.TryGetValue(id, out string s) ? s : null;
        public static Sprite GetSprite(string id) => Sprites.TryGetValue(id, out Sprite s) ? s : null;
        public static string GetLargeSpriteAddress(string id) => "Large/" + id;
    }
}

namespace Items.Tag
{
    public class ItemTag
    {
        public enum Type { Resource, Special, Research, Summon }
    }

    public static class RecordableTags
    {
        public static string[] COMMON = { "Construction", "Grocery", "Luxury", "Fertilizer", "Chemical", "Magic", "Fuel" };
    }

    public static class TagParamGetter
    {
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        public static readonly Dictionary<string, ItemTag.Type> Types = new Dictionary<string, ItemTag.Type>();
        public static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        public static bool HasTag(string id) => id != null && Names.ContainsKey(id);
        public static string GetName(string id) => Names.TryGetValue(id, out string s) ? s : null;
        public static Sprite GetSprite(string id) => Sprites.TryGetValue(id, out Sprite s) ? s : null;
        public static string GetLargeSpriteAddress(string id) => "Large/" + id;
        public static ItemTag.Type GetType(string id) => Types.TryGetValue(id, out ItemTag.Type t) ? t : throw new KeyNotFoundException(id);
    }

    // The player's resources. Every add is asked of the tax services first.
    public class ResourceTagsRecorder
    {
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        public int GetCount(string tagID) => Counts.TryGetValue(tagID, out int n) ? n : 0;

        public bool Add(string tagID, int delta, BaseSystem.StatsCashReason reason)
        {
            TaxEffectContext context = TaxEffectContext.Current;
            if (context != null && context.RecordCut.ShouldCancelResourceAdd(tagID, delta, reason)) return false;
            Counts[tagID] = GetCount(tagID) + delta;
            return true;
        }
    }
}

namespace Items.Craft
{
    public enum CrafterKind { Smith, Alchemist, Cook, Farmer, Miner, Lumberjack }

    public class Recipe
    {
        public float RequireTime { get; set; }
        public ValueCount Result { get; set; }
    }

    public class RecipeValueDefinition
    {
        public string Key { get; set; }
        public int Count { get; set; }
    }

    public class RecipeDefinition
    {
        public CrafterKind Crafter { get; set; }
        public RecipeValueDefinition Result { get; set; }
        public List<RecipeValueDefinition> Ingredients { get; set; } = new List<RecipeValueDefinition>();
    }

    public static class RecipeDatabase
    {
        public static readonly Dictionary<string, RecipeDefinition> Definitions = new Dictionary<string, RecipeDefinition>();
        public static bool TryGetDefinition(string id, out RecipeDefinition definition) => Definitions.TryGetValue(id ?? "", out definition);
    }

    // Changes a recipe's result for the run, keeping what it was.
    public class RecipeTemporaryModifierService
    {
        private sealed class RecipeSnapshot
        {
            public int BaseResultCount { get; set; }
        }

        private readonly Dictionary<Recipe, RecipeSnapshot> _snapshots = new Dictionary<Recipe, RecipeSnapshot>();

        public void SetResultCount(Recipe recipe, int count)
        {
            if (!_snapshots.ContainsKey(recipe)) _snapshots[recipe] = new RecipeSnapshot { BaseResultCount = recipe.Result.Count };
            recipe.Result.Count = count;
        }

        public void RestoreAll()
        {
            foreach (KeyValuePair<Recipe, RecipeSnapshot> kv in _snapshots) kv.Key.Result.Count = kv.Value.BaseResultCount;
            _snapshots.Clear();
        }
    }
}

namespace Items.Delivery
{
    using BaseSystem;

    // Sells what a courier brings: each sale is asked of the tax services, then pays its tags.
    public class DeliveryDepositor
    {
        public bool DirectDeliveryBox;
        public readonly Dictionary<string, int> Prices = new Dictionary<string, int>();

        public void Deposit(ItemCount itemCount) => DepositInternal(itemCount);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DepositInternal(ItemCount itemCount)
        {
            TaxEffectContext context = TaxEffectContext.Current;
            Items.Item item = Items.ItemDB.GetItemByID(itemCount.ItemID);
            if (context == null || item == null) return;
            if (context.DeliveryCancellation.ShouldCancelDelivery(DirectDeliveryBox)) return;
            if (context.SaleRestriction.ShouldCancelSale(itemCount.ItemID)) return;
            Prices.TryGetValue(itemCount.ItemID, out int price);
            foreach ((string tag, int count) in new[] { (item.tag1Runtime, item.tag1CountRuntime), (item.tag2Runtime, item.tag2CountRuntime), (item.tag3Runtime, item.tag3CountRuntime) })
            {
                if (tag == "None" || count == 0) continue;
                if (context.RecordCut.ShouldCancelSaleTag(tag)) continue;
                if (context.CashPriceCut.ShouldCancelSaleTag(tag, price, tag)) continue;
                context.ResourceTagsRecorder.Add(tag, count * itemCount.Count, StatsCashReason.SALE);
            }
        }
    }
}

namespace Map.MapObjects.PureClass
{
    public class FamObject
    {
        public EditIfFamAdd.FamType FamType;
        public float WorkSpeed = 1f;

        public EditIfFamAdd.FamType GetFamType() => FamType;

        // The locked patron's fam works slower while LockRandomPatron is applied.
        public float GetWorkSpeedPerSec()
        {
            int slot = TaxEffectContext.SlotOf("LockRandomPatron");
            bool locked = slot >= 0 && BaseSystem.Patrons.FAM.TryGetValue(TaxPatronLockService.LockedPatron, out EditIfFamAdd.FamType fam) && fam == FamType;
            return locked ? WorkSpeed * LockRandomPatronTaxEffect.GetWorkSpeedMultiplier(slot) : WorkSpeed;
        }
    }
}

namespace Map.MapObjects.PureClass.FamObjects
{
    public class CrafterFamObjectBase : FamObject
    {
        public Recipe OnGoingRecipe { get; set; }
        // Seconds of work done towards the current craft, and what it made.
        public float Progress;
        public int Made;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TryExecuteCraft()
        {
            if (OnGoingRecipe == null) return false;
            float need = TaxRecipeCraftTimeService.GetEffectiveRequireTime(OnGoingRecipe, GetWorkSpeedPerSec()) / Math.Max(0.01f, GetWorkSpeedPerSec());
            if (Progress < need) return false;
            Progress -= need;
            Made += OnGoingRecipe.Result.Count;
            return true;
        }
    }
}

namespace Pact
{
    using BaseSystem;

    public enum PactRarity { Common, Rare, Legendary }

    public class PactDisplaySnapshot
    {
        public string NameText { get; set; }
        public string DescriptionText { get; set; }
        public Patron Patron { get; set; }
        public PactRarity Rarity { get; set; }
    }

    public static class PactDisplayService
    {
        public static readonly Dictionary<string, PactDisplaySnapshot> Catalog = new Dictionary<string, PactDisplaySnapshot>();
        public static bool TryCreateCatalogSnapshot(string id, out PactDisplaySnapshot snapshot) => Catalog.TryGetValue(id, out snapshot);
        public static Color GetBackgroundColor(PactRarity rarity) =>
            rarity == PactRarity.Legendary ? new Color(0.6f, 0.4f, 0.1f, 1f) : rarity == PactRarity.Rare ? new Color(0.2f, 0.3f, 0.6f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);
    }

    public static class PactNameFormatter
    {
        public static string GetDisplayName(string id, string nameKey) => Utility.Localization.LocalizedTextGetter.GetPactData(nameKey);
    }
}

namespace Pact.MasterData
{
    public class PactPropertyDefinition
    {
        public string NameKey { get; set; }
        public string SpriteAddress { get; set; }
    }

    public static class PactMaster
    {
        public static readonly Dictionary<string, PactPropertyDefinition> Properties = new Dictionary<string, PactPropertyDefinition>();
        public static bool IsInitialized => Properties.Count > 0;
        public static bool TryGetProperty(string id, out PactPropertyDefinition property) => Properties.TryGetValue(id, out property);
    }
}

namespace Pact.Pacts.GetItemPacts
{
    using BaseSystem;

    // The fams a pact can hand out: those of the run's patrons (sponsors), or all others.
    public static class CharacterFamRewards
    {
        public static List<EditIfFamAdd.FamType> GetSponsorFams(List<Patron> patrons) =>
            patrons.Where(Patrons.FAM.ContainsKey).Select(p => Patrons.FAM[p]).Distinct().ToList();

        public static List<EditIfFamAdd.FamType> GetNonSponsorFams(List<Patron> patrons) =>
            Patrons.FAM.Where(kv => !patrons.Contains(kv.Key)).Select(kv => kv.Value).Distinct().ToList();
    }
}

namespace Buff.Debuffs
{
    // At a repayment, takes the penalty that the repayment taxes charged from the player.
    public class DebuffRelicRepaymentLoseCash
    {
        private readonly TagCount _penaltyTagCount;
        public DebuffRelicRepaymentLoseCash(TagCount penalty) { _penaltyTagCount = penalty; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Execute()
        {
            TaxEffectContext context = TaxEffectContext.Current;
            if (context == null) return;
            Dictionary<string, int> counts = context.ResourceTagsRecorder.Counts;
            counts[_penaltyTagCount.TagID] = context.ResourceTagsRecorder.GetCount(_penaltyTagCount.TagID) + _penaltyTagCount.Count;
        }
    }
}
