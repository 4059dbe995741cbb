/*
 * Reskins chests and multishop terminals found among the scene's purchase interactions. Scan,
 * polled by the plugin, sorts each PurchaseInteraction not yet painted by its name prefix or by
 * its shop terminal's links. Decorate then tints the object, attaches an EquationPainted marker so
 * later scans skip it, and adds a spinning rig with a label and four trim bars.
 */
using RoR2;
using UnityEngine;

namespace EquationInvasion
{
    internal static class InteractableSkins
    {
        public static void Scan(bool doChests, bool doShops)
        {
            foreach (var interaction in Object.FindObjectsOfType<PurchaseInteraction>())
            {
                if (!interaction || interaction.GetComponent<EquationPainted>() != null) continue;

                string name = interaction.gameObject.name;
                // A name that matches a chest prefix takes the chest branch even if it would also
                // count as a shop, and each kind is decorated only when its flag is on.
                bool isChest = name.StartsWith("Chest1") || name.StartsWith("Chest2") || name.StartsWith("GoldChest") || name.StartsWith("CategoryChest") || name.StartsWith("CasinoChest");
                bool isShop = name.StartsWith("MultiShop") || (interaction.GetComponent<ShopTerminalBehavior>() != null && (interaction.GetComponent<ShopTerminalBehavior>().serverMultiShopController != null || interaction.GetComponent<ShopTerminalBehavior>().GetComponentInParent<MultiShopController>() != null));

                if (isChest && doChests) Decorate(interaction.gameObject, false);
                else if (isShop && doShops) Decorate(interaction.gameObject, true);
            }
        }

        private static void Decorate(GameObject target, bool isShop)
        {
            Color color = isShop ? new Color(0.16f, 0.75f, 1f) : new Color(0.92f, 0.28f, 0.9f);
            MathVisuals.TintMeshRenderers(target, color);
            // Scan tests for this marker, so adding it is what prevents a second layer of
            // decoration on later scans.
            target.AddComponent<EquationPainted>();

            var rig = new GameObject(isShop ? "MATRIX_VENDOR_SKIN" : "INTEGRAL_CHEST_SKIN");
            rig.transform.SetParent(target.transform, false);
            rig.transform.localPosition = new Vector3(0f, isShop ? 1.1f : 0.75f, 0f);
            // The negative speed spins chest rigs the other way, at 12° per second.
            rig.AddComponent<SlowSpin>().Speed = isShop ? 18f : -12f;

            string title = isShop ? "[ 1 0 ]  [ 0 1 ]" : "INT f(x) dx";
            MathVisuals.Label(rig.transform, title, new Vector3(0f, 0.55f, 0f), color, 0.13f, 38);

            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI / 2f;
                MathVisuals.Cuboid(rig.transform, new Vector3(Mathf.Cos(angle) * 0.65f, 0f, Mathf.Sin(angle) * 0.65f), new Vector3(0.12f, 0.06f, 0.4f), color, "MathTrim");
            }
        }
    }

    /// <summary>
    /// Empty marker component; its presence alone means the object has been decorated.
    /// </summary>
    internal sealed class EquationPainted : MonoBehaviour { }
}
