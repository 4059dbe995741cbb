/*
 * Defines the lunar item Riemann's Revenge, its server-side behaviour and its stocking in the
 * bazaar. Register adds the language strings and the item through R2API and stores the resulting
 * ItemDef. EnableDamageTracking then hooks server damage, so each direct hit a holder deals to
 * another team is passed to a RiemannAccumulator on that holder. The accumulator opens a
 * six-second window on the first recorded hit, sums the damage, and in FixedUpdate fires one blast
 * scaled by stack count after the window ends. The stack formulas here are shared with the
 * plugin's stat hook.
 */
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace EquationInvasion
{
    internal static class LunarItem
    {
        private const string ItemToken = "EQUATION_INVASION_RIEMANN";
        public static ItemDef Def { get; private set; }

        public const float WindowSeconds = 6f;

        /// <summary>
        /// Returns 0 when the body, inventory or item is missing, so callers treat that the same as
        /// not holding the item.
        /// </summary>
        public static int Count(CharacterBody body)
        {
            if (body == null || body.inventory == null || Def == null) return 0;
            return body.inventory.GetItemCountEffective(Def);
        }

        /// <summary>
        /// All three formulas count only stacks past the first: 3 stacks give a 0.80 damage
        /// multiplier, a 0.45 penalty and a 24 m radius, while 5 stacks would give a 0.75 penalty
        /// that is clamped to 0.70.
        /// </summary>
        public static float BlastMultiplier(int stacks) => 0.50f + 0.15f * Mathf.Max(0, stacks - 1);
        public static float AttackSpeedPenalty(int stacks) => Mathf.Min(0.70f, 0.15f + 0.15f * Mathf.Max(0, stacks - 1));
        public static float BlastRadius(int stacks) => 16f + 4f * Mathf.Max(0, stacks - 1);

        public static void Register()
        {
            LanguageAPI.Add(ItemToken + "_NAME", "Riemann's Revenge");
            LanguageAPI.Add(ItemToken + "_PICKUP", "Integrate damage over time, then unleash it all at once. But your attacks are slower.");
            LanguageAPI.Add(ItemToken + "_DESC",
                "For each <style=cIsDamage>6-second interval</style> after your first hit, accumulate direct hit damage (<style=cIsUtility>A = sum of damage dealt</style>). " +
                "At the end of the interval, unleash a <style=cIsDamage>16m blast</style> dealing <style=cIsDamage>50% of accumulated damage</style> <style=cStack>(+15 percentage points and +4m radius per stack)</style>. " +
                "<style=cIsHealth>Reduce attack speed by 15%</style> <style=cStack>(+15 percentage points per stack, penalty capped at 70%)</style>. " +
                "Blast damage cannot trigger other on-hit items or re-enter the sum.");
            LanguageAPI.Add(ItemToken + "_LORE",
                "The professor promised an integral was simply the area under a curve. Newt asked how much area lay beneath a mountain of corpses. " +
                "\n\nIntegral_0^6 D(t) dt = sum(d_i)." +
                "\n\nThere was a long silence, followed by a very bright explosion.");

            var customItem = new CustomItem(
                "EquationInvasion_RiemannsRevenge",
                ItemToken + "_NAME",
                ItemToken + "_DESC",
                ItemToken + "_LORE",
                ItemToken + "_PICKUP",
                LoadIcon(),
                MakePickupModel(),
                new[] { ItemTag.Damage, ItemTag.OnKillEffect },
                ItemTier.Lunar,
                false,
                true,
                null,
                (ItemDisplayRule[])null);
            // A failed add is logged, but Def is still taken from the item object below.
            if (!ItemAPI.Add(customItem))
                EquationInvasionPlugin.Log.LogError("Riemann's Revenge registration failed.");

            Def = customItem.ItemDef;
        }

        public static void EnableDamageTracking()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        /// <summary>
        /// Removes the same handler that EnableDamageTracking subscribed.
        /// </summary>
        public static void DisableDamageTracking()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            if (!UnityEngine.Networking.NetworkServer.active || report == null || report.attackerBody == null || report.victimBody == null) return;
            // Hits with a proc coefficient of 0 are ignored, which keeps the item's own blast out
            // of the sum; NaN or infinite damage is dropped as well.
            if (report.damageInfo.procCoefficient <= 0f || report.damageDealt <= 0f || float.IsNaN(report.damageDealt) || float.IsInfinity(report.damageDealt)) return;
            var attacker = report.attackerBody;
            // Damage between bodies on the same team never counts.
            if (attacker.teamComponent == null || report.victimBody.teamComponent == null || attacker.teamComponent.teamIndex == report.victimBody.teamComponent.teamIndex) return;
            if (Count(attacker) <= 0) return;

            // The accumulator is created on the first qualifying hit and then stays on the body.
            var accumulator = attacker.GetComponent<RiemannAccumulator>();
            if (accumulator == null) accumulator = attacker.gameObject.AddComponent<RiemannAccumulator>();
            accumulator.Record(report.damageDealt);
        }

        private static Sprite LoadIcon()
        {
            // The icon file is read from the folder that contains the plugin assembly.
            string folder = Path.GetDirectoryName(typeof(EquationInvasionPlugin).Assembly.Location);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            string iconPath = Path.Combine(folder, "riemann_icon.png");
            // LoadImage resizes the 2×2 placeholder to the image's own size, which is why the
            // sprite rectangle uses texture.width and texture.height.
            if (File.Exists(iconPath)) texture.LoadImage(File.ReadAllBytes(iconPath));
            else
            {
                // The fallback fills the four pixels of the 2×2 texture, and Apply uploads them.
                texture.SetPixels(new[] { Color.cyan, Color.blue, Color.cyan, Color.magenta });
                texture.Apply();
            }
            texture.filterMode = FilterMode.Bilinear;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private static GameObject MakePickupModel()
        {
            var root = new GameObject("RiemannsRevengeIntegralPickup");
            // The template is kept far below the level and survives scene loads.
            root.transform.position = new Vector3(0f, -10000f, 0f);
            Object.DontDestroyOnLoad(root);
            var rig = new GameObject("Integral_Riemann_Sum_Rig");
            rig.transform.SetParent(root.transform, false);
            rig.AddComponent<SlowSpin>().Speed = 22f;
            MathVisuals.Cuboid(rig.transform, Vector3.zero, new Vector3(0.4f, 0.08f, 0.4f), new Color(0.1f, 0.22f, 0.75f), "Integral_Base");
            for (int i = 0; i < 8; i++)
            {
                // Eight bars run from x = -0.7 to 0.7 in steps of 0.2; i = 0 gives h = 0.2 + 0.37
                // × 1.2 ≈ 0.644, and centring each bar at h/2 puts its base at y = 0.
                float x = -0.7f + i * 0.2f;
                float h = 0.2f + 0.37f * (1.2f + Mathf.Sin(i * 0.67f));
                MathVisuals.Cuboid(rig.transform, new Vector3(x, h * 0.5f, 0f), new Vector3(0.16f, h, 0.16f), new Color(0.13f, 0.75f, 1f), "RiemannRectangle");
            }
            for (int i = 0; i < 12; i++)
            {
                // t runs from -1 to 1 over 12 points, so y goes from -0.18 to 1.18 while x sways
                // by up to 0.14 around 0.92.
                float t = (i / 11f) * 2f - 1f;
                float x = 0.92f + 0.14f * Mathf.Sin(t * Mathf.PI);
                float y = 0.5f + t * 0.68f;
                MathVisuals.Cuboid(rig.transform, new Vector3(x, y, -0.05f), new Vector3(0.1f, 0.16f, 0.1f), new Color(0.75f, 0.39f, 1f), "IntegralStroke");
            }
            MathVisuals.Label(rig.transform, "SUM d_i", new Vector3(0f, 1.1f, 0f), new Color(0.68f, 0.92f, 1f), 0.14f, 38);
            return root;
        }

        /// <summary>
        /// A false result leaves the plugin's shopStocked flag unset, so the attempt repeats on the
        /// next scan.
        /// </summary>
        public static bool TryStockOneBazaarBud()
        {
            if (!UnityEngine.Networking.NetworkServer.active || Def == null || Def.itemIndex == ItemIndex.None) return false;
            var index = PickupCatalog.FindPickupIndex(Def.itemIndex);
            if (index == PickupIndex.none) return false;
            foreach (var terminal in Object.FindObjectsOfType<ShopTerminalBehavior>())
            {
                // Only lunar terminals whose purchase is still available qualify, and the first
                // one found gets the item.
                if (!terminal || !terminal.gameObject.name.StartsWith("LunarShopTerminal")) continue;
                var purchase = terminal.GetComponent<PurchaseInteraction>();
                if (purchase == null || !purchase.available) continue;
                try
                {
                    terminal.SetPickup(new UniquePickup(index), false);
                    EquationInvasionPlugin.Log.LogInfo("Stocked Riemann's Revenge in Newt's Bazaar.");
                    return true;
                }
                catch (System.Exception e)
                {
                    EquationInvasionPlugin.Log.LogWarning("Bazaar stock couldn't be forced: " + e.Message);
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Per-body state for one integration window: damageSum collects hits, deadline ends the
    /// window, and integrating tells whether a window is open.
    /// </summary>
    internal sealed class RiemannAccumulator : MonoBehaviour
    {
        private CharacterBody owner;
        private float damageSum;
        private float deadline;
        private bool integrating;

        public void Record(float damage)
        {
            if (!UnityEngine.Networking.NetworkServer.active) return;
            if (owner == null) owner = GetComponent<CharacterBody>();
            if (owner == null || LunarItem.Count(owner) <= 0) return;
            // The window starts at the first hit, and later hits do not extend it.
            if (!integrating)
            {
                integrating = true;
                deadline = Time.fixedTime + LunarItem.WindowSeconds;
            }
            // The sum is capped at 200 times the owner's damage stat, and the cap is at least 1;
            // with a damage stat of 12 the cap is 2400.
            damageSum = Mathf.Min(damageSum + damage, Mathf.Max(1f, owner.damage * 200f));
        }

        private void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active) return;
            if (owner == null) owner = GetComponent<CharacterBody>();
            // Losing the item or dying throws away any pending sum without a blast.
            if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive || LunarItem.Count(owner) <= 0)
            {
                damageSum = 0f;
                integrating = false;
                return;
            }
            if (!integrating || Time.fixedTime < deadline) return;

            // The state is cleared before firing, so the next hit opens a fresh window.
            float total = damageSum;
            damageSum = 0f;
            integrating = false;
            if (total <= 0f || owner.teamComponent == null) return;
            int stacks = LunarItem.Count(owner);
            // With no falloff, every target in range takes the full total times the multiplier,
            // e.g. 1000 accumulated at 1 stack deals 500 within 16 m.
            var blast = new BlastAttack
            {
                attacker = owner.gameObject,
                inflictor = owner.gameObject,
                teamIndex = owner.teamComponent.teamIndex,
                position = owner.corePosition,
                radius = LunarItem.BlastRadius(stacks),
                baseDamage = total * LunarItem.BlastMultiplier(stacks),
                baseForce = 220f,
                procCoefficient = 0f,
                crit = false,
                falloffModel = BlastAttack.FalloffModel.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.Fire();
        }
    }
}
