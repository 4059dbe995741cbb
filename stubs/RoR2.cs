// Stand-in for the game's assembly: a plain stand-in, not the game rebuilt. It holds the members
// that the plug-in calls, a few for the host (HealthComponent.TakeDamage, Inventory.GiveItem,
// ItemCatalog, Language.GetString) and Prefabs, which builds a scene's objects as the game's own
// prefabs hold them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public sealed class CharacterBody : MonoBehaviour
    {
        public float baseMaxHealth = 100f, baseDamage = 12f, baseMoveSpeed = 7f, baseAttackSpeed = 1f, baseArmor;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Inventory inventory => GetComponent<Inventory>();
        public Vector3 corePosition => transform.position;

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float armor { get; private set; }

        public void RecalculateStats()
        {
            var args = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.GetStatCoefficients?.Invoke(this, args);
            float previousMaxHealth = maxHealth;
            maxHealth = baseMaxHealth * (1f + args.healthMultAdd);
            damage = baseDamage * (1f + args.damageMultAdd);
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            armor = baseArmor + args.armorAdd;
            // Added health comes with it, so a new body starts at full health.
            healthComponent.health += Mathf.Max(0f, maxHealth - previousMaxHealth);
        }
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public enum TeamIndex { Neutral, Player, Monster }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool alive => health > 0f;

        /// <summary>
        /// Host: lowers health and tells the server's listeners of the damage.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            // Damage is subtracted as given, with no armor reduction, unlike the game, where armor
            // scales incoming damage.
            health -= damageInfo.damage;
            GlobalEventManager.onServerDamageDealt?.Invoke(new DamageReport
            {
                attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null,
                victimBody = GetComponent<CharacterBody>(),
                damageInfo = damageInfo,
                damageDealt = damageInfo.damage
            });
        }
    }

    public sealed class DamageInfo
    {
        public float damage, procCoefficient;
        public GameObject attacker;
    }

    public sealed class DamageReport
    {
        public CharacterBody attackerBody, victimBody;
        public DamageInfo damageInfo;
        public float damageDealt;
    }

    public static class GlobalEventManager
    {
        public static System.Action<DamageReport> onServerDamageDealt;
    }

    public enum AttackerFiltering { Default, NeverHitSelf }

    public sealed class BlastAttack
    {
        public enum FalloffModel { None, Linear }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient;
        public bool crit;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        public void Fire()
        {
            // Targets are every body in the scene within radius of its corePosition, with no
            // physics overlap, line of sight or force as in the game; baseForce is never read.
            foreach (var body in Object.FindObjectsOfType<CharacterBody>())
            {
                float distance = Vector3.Distance(body.corePosition, position);
                if (!body.healthComponent.alive || body.teamComponent.teamIndex == teamIndex || distance > radius) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && body.gameObject == attacker) continue;
                float falloff = falloffModel == FalloffModel.Linear ? 1f - distance / radius : 1f;
                body.healthComponent.TakeDamage(new DamageInfo { damage = baseDamage * falloff, attacker = attacker, procCoefficient = procCoefficient });
            }
        }
    }

    public sealed class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> counts = new();

        public int GetItemCountEffective(ItemDef itemDef) => counts.TryGetValue(itemDef, out int count) ? count : 0;

        /// <summary>
        /// Host: a negative count takes items away. The body's stats follow, as on a pickup.
        /// </summary>
        public void GiveItem(ItemDef itemDef, int count)
        {
            counts[itemDef] = GetItemCountEffective(itemDef) + count;
            GetComponent<CharacterBody>().RecalculateStats();
        }
    }

    public sealed class ItemDef : Object
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTier tier;
        public ItemTag[] tags;
        public Sprite pickupIconSprite;
        public GameObject pickupModelPrefab;
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTag { Damage, OnKillEffect }
    public enum ItemTier { Lunar }
    public struct ItemDisplayRule { }
    public sealed class UnlockableDef { }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new();

        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(def => def.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemDefs.FirstOrDefault(def => def.itemIndex == itemIndex);
    }

    public record struct PickupIndex(ItemIndex itemIndex)
    {
        public static readonly PickupIndex none = new(ItemIndex.None);
    }

    public record struct UniquePickup(PickupIndex pickupIndex);

    public static class PickupCatalog
    {
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) != null ? new PickupIndex(itemIndex) : PickupIndex.none;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new();

        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public sealed class Run : MonoBehaviour
    {
        public static Run instance => FindObjectsOfType<Run>().FirstOrDefault();
    }

    public sealed class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
    }

    public sealed class MultiShopController : MonoBehaviour { }

    public sealed class ShopTerminalBehavior : MonoBehaviour
    {
        public MultiShopController serverMultiShopController;
        public UniquePickup pickup = new(PickupIndex.none);

        /// <summary>
        /// newHidden is ignored here, whereas the game uses it to hide which pickup the terminal
        /// holds.
        /// </summary>
        public void SetPickup(UniquePickup newPickup, bool newHidden) => pickup = newPickup;
    }

    /// <summary>
    /// Host: builds objects as the game's prefabs hold them, each with a model child that renders it.
    /// </summary>
    public static class Prefabs
    {
        public static GameObject Model(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<SkinnedMeshRenderer>();
            return go;
        }

        public static CharacterBody Body(string name, TeamIndex team, Vector3 position)
        {
            var go = Model(name, position);
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>();
            go.AddComponent<Inventory>();
            var body = go.AddComponent<CharacterBody>();
            body.RecalculateStats();
            return body;
        }
    }
}
