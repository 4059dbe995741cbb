/*
 * Runs one session of the plug-in and prints what it changed. The plug-in component goes on a
 * manager object first, and that object and the Run object are both kept across scene loads.
 * Golemplains is then filled with bodies, a chest and a multishop terminal. The player gets one
 * Riemann's Revenge and hits the golem, 13 s of frames run, and every body's stats and every
 * interactable's label are printed. The Bazaar is then loaded with two lunar buds, and after 3 s
 * each bud's stock is printed.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EquationInvasion.Example
{
    /// <summary>
    /// Plays the host's part: BepInEx loads the plug-in, then the game hosts a stage and the Bazaar.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<EquationInvasionPlugin>();

            NetworkServer.active = true;
            var world = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(world);
            world.AddComponent<Camera>();
            world.AddComponent<Run>();

            // Loading a scene destroys every root object that isn't kept, so the stage's objects
            // must be built after this line.
            SceneManager.LoadScene("golemplains");
            var player = Prefabs.Body("CommandoBody(Clone)", TeamIndex.Player, Vector3.zero);
            var golem = Prefabs.Body("GolemBody(Clone)", TeamIndex.Monster, new Vector3(-14f, 0f, 0f));
            Prefabs.Body("LemurianBody(Clone)", TeamIndex.Monster, new Vector3(5f, 0f, 0f));
            Prefabs.Body("WispBody(Clone)", TeamIndex.Monster, new Vector3(0f, 0f, 30f));
            Prefabs.Body("BeetleBody(Clone)", TeamIndex.Monster, new Vector3(3f, 0f, 3f));
            Prefabs.Model("Chest1(Clone)", new Vector3(10f, 0f, 10f)).AddComponent<PurchaseInteraction>();
            var multiShop = new GameObject("TripleShop");
            multiShop.AddComponent<MultiShopController>();
            var terminal = Prefabs.Model("MultiShopTerminal(Clone)", new Vector3(-10f, 0f, 10f));
            // Putting the terminal under an object with a MultiShopController is one way the tests
            // show a multishop terminal being recognised; passing true keeps it at (-10, 0, 10).
            terminal.transform.SetParent(multiShop.transform, true);
            terminal.AddComponent<PurchaseInteraction>();
            terminal.AddComponent<ShopTerminalBehavior>();
            player.inventory.GiveItem(ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("EquationInvasion_RiemannsRevenge")), 1);

            // Three 12-damage hits from the item holder, 36 in all. The 13 s that follow (650
            // frames of 0.02 s) cover the item's delayed blast, which comes about 6 s after a hit
            // in the tests, and a variant's first pulse, which comes about 10 s in.
            for (int i = 0; i < 3; i++)
                golem.healthComponent.TakeDamage(new DamageInfo { damage = 12f, attacker = player.gameObject, procCoefficient = 1f });
            Time.Advance(13f);

            foreach (var body in UnityEngine.Object.FindObjectsOfType<CharacterBody>())
                Console.WriteLine($"{body.name}{Label(body)}: maxHealth {body.maxHealth:0.##}, health {body.healthComponent.health:0.##}, damage {body.damage:0.##}, " +
                    $"moveSpeed {body.moveSpeed:0.##}, attackSpeed {body.attackSpeed:0.##}, armor {body.armor:0.##}");
            foreach (var interaction in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                Console.WriteLine(interaction.name + Label(interaction));

            SceneManager.LoadScene("bazaar");
            for (int i = 0; i < 2; i++)
            {
                var bud = Prefabs.Model("LunarShopTerminal(Clone)", new Vector3(i * 3f, 0f, 0f));
                bud.AddComponent<PurchaseInteraction>();
                bud.AddComponent<ShopTerminalBehavior>();
            }
            Time.Advance(3f);
            foreach (var bud in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
            {
                // A bud that was never stocked holds PickupIndex.none, and the null branch prints
                // that case.
                var item = ItemCatalog.GetItemDef(bud.pickup.pickupIndex.itemIndex);
                Console.WriteLine(bud.name + ": " + (item != null ? Language.GetString(item.nameToken) : "holds no pickup"));
            }
        }

        private static string Label(Component component)
        {
            // Searches the object itself first and then its children, so the result is the
            // plug-in's decoration when there is one; an undecorated object gets an empty suffix.
            var label = component.gameObject.GetComponentsInChildren<TextMesh>(true).FirstOrDefault();
            return label != null ? " [" + label.text + "]" : "";
        }
    }
}
