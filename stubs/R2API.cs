// A small working replacement for the R2API library: the language, item and stat hooks that the
// plug-in calls, done for real on the game's stand-in (its Language, ItemCatalog and
// CharacterBody.RecalculateStats).
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public sealed class CustomItem
    {
        public CustomItem(string name, string nameToken, string descriptionToken, string loreToken, string pickupToken,
            Sprite pickupIconSprite, GameObject pickupModelPrefab, ItemTag[] tags, ItemTier tier, bool hidden, bool canRemove,
            UnlockableDef unlockableDef, ItemDisplayRule[] itemDisplayRules)
        {
            ItemDef = new ItemDef
            {
                name = name, nameToken = nameToken, descriptionToken = descriptionToken, loreToken = loreToken, pickupToken = pickupToken,
                pickupIconSprite = pickupIconSprite, pickupModelPrefab = pickupModelPrefab, tags = tags, tier = tier
            };
        }

        public ItemDef ItemDef { get; }
    }

    public static class ItemAPI
    {
        /// <summary>
        /// Catalogues the item; false when an item of that name is there already.
        /// </summary>
        public static bool Add(CustomItem item)
        {
            if (ItemCatalog.FindItemIndex(item.ItemDef.name) != ItemIndex.None) return false;
            item.ItemDef.itemIndex = (ItemIndex)ItemCatalog.itemDefs.Count;
            ItemCatalog.itemDefs.Add(item.ItemDef);
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        /// <summary>
        /// Raised by CharacterBody.RecalculateStats, which applies what the handlers add.
        /// </summary>
        public static Action<CharacterBody, StatHookEventArgs> GetStatCoefficients;

        public sealed class StatHookEventArgs
        {
            public float healthMultAdd, damageMultAdd, moveSpeedMultAdd, attackSpeedMultAdd, armorAdd;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
