/*
 * Entry point that binds the config, registers the lunar item and wires up the game hooks. Awake
 * registers the item before enabling damage tracking, then subscribes a stat hook and a
 * scene-change handler, and OnDestroy removes those same subscriptions. During a run, Update polls
 * on a throttled timer: it calls the enemy and interactable scanners and, on the server in the
 * bazaar scene, keeps trying to stock the item until that succeeds for the scene. The stat hook
 * applies the item's attack speed penalty to any holder and adds fixed bonuses to MathEnemy
 * variants by kind.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EquationInvasion
{
    [BepInPlugin(GUID, "Equation Invasion", "1.1.2")]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class EquationInvasionPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.fenvatra.equationinvasion";
        public static EquationInvasionPlugin Instance;
        internal static ManualLogSource Log;

        public static ConfigEntry<bool> EnemyVariants;
        public static ConfigEntry<bool> EnemyPulses;
        public static ConfigEntry<bool> Chests;
        public static ConfigEntry<bool> Shops;
        public static ConfigEntry<bool> GuaranteedBazaarItem;
        public static ConfigEntry<float> PulseDamage;
        public static ConfigEntry<float> EnemyScanInterval;

        /// <summary>
        /// Unscaled time of the next allowed scan; SceneChanged sets it to 0 so the next Update
        /// scans at once.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Reset only when the active scene's handle changes, so stocking is attempted until it
        /// succeeds once per scene.
        /// </summary>
        private bool shopStocked;
        private int lastSceneHandle = int.MinValue;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            EnemyVariants = Config.Bind("Enemies", "EnableMathEnemyVariants", true, "Convert vanilla Lemurians, Stone Golems and Wisps into math-themed enemy variants. No new asset bundle needed.");
            EnemyPulses = Config.Bind("Enemies", "EnableMathShockwaves", true, "The themed enemies use additional server-owned AoE pulses.");
            PulseDamage = Config.Bind("Enemies", "ShockwaveDamageMultiplier", 1f, "Damage of math shockwaves relative to each enemy's damage stat.");
            EnemyScanInterval = Config.Bind("Performance", "ScanIntervalSeconds", 2.5f, "How often to discover newly spawned enemies and shops (minimum 0.5 seconds).");
            Chests = Config.Bind("Visuals", "ReskinChests", true, "Tint chests and add math-themed geometry and labels.");
            Shops = Config.Bind("Visuals", "ReskinMultishops", true, "Tint multishop terminals and add matrix decals.");
            GuaranteedBazaarItem = Config.Bind("Lunar item", "AlwaysStockOneAtNewt", true, "On entering the Bazaar, replace one unpurchased Lunar Bud's stock with Riemann's Revenge (server only). Other Lunar Buds stay normal.");

            // Registering first sets LunarItem.Def before damage tracking and the stat hook start
            // looking it up.
            LunarItem.Register();
            LunarItem.EnableDamageTracking();

            R2API.RecalculateStatsAPI.GetStatCoefficients += OnRecalculateStats;
            SceneManager.activeSceneChanged += SceneChanged;

            Logger.LogInfo("Equation Invasion initialized (multiplayer: all players must have this mod).");
        }

        private void OnDestroy()
        {
            LunarItem.DisableDamageTracking();
            R2API.RecalculateStatsAPI.GetStatCoefficients -= OnRecalculateStats;
            SceneManager.activeSceneChanged -= SceneChanged;
        }

        private void SceneChanged(Scene oldScene, Scene newScene)
        {
            nextScan = 0f;
            if (newScene.handle != lastSceneHandle)
            {
                lastSceneHandle = newScene.handle;
                shopStocked = false;
            }
        }

        private void Update()
        {
            if (Run.instance == null || Time.unscaledTime < nextScan) return;
            // The interval is clamped to at least 0.5 s; with the default 2.5 s, a newly spawned
            // enemy or chest is picked up within about 2.5 s.
            nextScan = Time.unscaledTime + Mathf.Max(0.5f, EnemyScanInterval.Value);

            if (EnemyVariants.Value)
                EnemyVariantsSystem.Scan();

            if (Chests.Value || Shops.Value)
                InteractableSkins.Scan(Chests.Value, Shops.Value);

            // Retries on every scan while TryStockOneBazaarBud returns false, for example before
            // any lunar terminals exist, and stops once it returns true.
            if (GuaranteedBazaarItem.Value && !shopStocked && UnityEngine.Networking.NetworkServer.active)
            {
                if (SceneManager.GetActiveScene().name.Equals("bazaar", StringComparison.OrdinalIgnoreCase))
                    shopStocked = LunarItem.TryStockOneBazaarBud();
            }
        }

        private static void OnRecalculateStats(CharacterBody sender, R2API.RecalculateStatsAPI.StatHookEventArgs stats)
        {
            if (sender == null) return;

            if (LunarItem.Def != null && sender.inventory != null)
            {
                int riemann = sender.inventory.GetItemCountEffective(LunarItem.Def);
                // attackSpeedMultAdd is an additive term, so 3 stacks subtract 0.45, and from 5
                // stacks on the penalty stays at its 0.70 cap.
                if (riemann > 0) stats.attackSpeedMultAdd -= LunarItem.AttackSpeedPenalty(riemann);
            }

            var variant = sender.GetComponent<MathEnemy>();
            if (variant == null) return;
            // The bonuses are additive multiplier terms, e.g. Eigen adds 0.40 to the health
            // multiplier and 0.22 to the damage multiplier.
            switch (variant.Kind)
            {
                case MathEnemyKind.Derivative: stats.moveSpeedMultAdd += 0.22f; stats.attackSpeedMultAdd += 0.15f; break;
                case MathEnemyKind.Eigen: stats.healthMultAdd += 0.40f; stats.damageMultAdd += 0.22f; break;
                case MathEnemyKind.Integral: stats.attackSpeedMultAdd += 0.25f; stats.armorAdd += 12f; break;
            }
        }
    }
}
