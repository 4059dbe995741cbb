/*
 * Tests the plug-in end to end by building scenes from Prefabs, running frames with Time.Advance
 * and checking labels, tints, stats, health and shop stock. A single LoadedPlugin fixture loads
 * the plug-in once, and each test then starts from a freshly loaded scene. The tests share static
 * state: the engine's object list and clock, the plug-in's config entries and
 * NetworkServer.active. That is why parallel runs are off, and why any test that changes a setting
 * sets it back before asserting, so a failed assertion can't leak into later tests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EquationInvasion.Tests
{
    /// <summary>
    /// Loads the plug-in once for the run, as BepInEx does, over a cfg in which a user set the scan
    /// interval to 1 s; then hosts a run on the server.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public readonly string ConfigFile, Log;
        public readonly GameObject World;

        public LoadedPlugin()
        {
            // The cfg is written into a fresh folder before the plug-in loads, so binding reads
            // the user's ScanIntervalSeconds of 1 instead of writing the default.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, EquationInvasionPlugin.GUID + ".cfg");
            File.WriteAllText(ConfigFile, "[Performance]\nScanIntervalSeconds = 1\n");
            // Adding the component sends Awake at once, so console output is captured only around
            // that call; Log keeps the text for the load test, and the real console comes back
            // right after.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<EquationInvasionPlugin>();
            Console.SetOut(console);
            Log = log.ToString();

            NetworkServer.active = true;
            World = new GameObject("World");
            UnityEngine.Object.DontDestroyOnLoad(World);
            // Tilting the camera gives it a rotation other than identity, so a label that turns to
            // face it can be told apart from one left alone.
            World.AddComponent<Camera>().transform.rotation = Quaternion.Euler(30f, 45f, 0f);
            World.AddComponent<Run>();
        }
    }

    /// <summary>
    /// xUnit builds the fixture once for every test in the collection, so the plug-in is loaded
    /// only once, as at game start.
    /// </summary>
    [CollectionDefinition("plug-in")]
    public sealed class PluginCollection : ICollectionFixture<LoadedPlugin> { }

    [Collection("plug-in")]
    public sealed class PluginTests
    {
        private const string ChestLabel = "INT f(x) dx", ShopLabel = "[ 1 0 ]  [ 0 1 ]";
        private readonly LoadedPlugin plugin;

        public PluginTests(LoadedPlugin plugin)
        {
            this.plugin = plugin;
            // xUnit makes a new instance for each test, and this load destroys everything the
            // previous test left that wasn't kept. Each test therefore starts with only the
            // manager and World.
            SceneManager.LoadScene("stage");
        }

        private static ItemDef Riemann => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("EquationInvasion_RiemannsRevenge"));

        private static CharacterBody Monster(string name, float x) => Prefabs.Body(name, TeamIndex.Monster, new Vector3(x, 0f, 0f));

        /// <summary>
        /// The stacks are given after the body exists; GiveItem recalculates stats, so attackSpeed
        /// already reflects the item.
        /// </summary>
        private static CharacterBody Player(float x, int stacks = 0)
        {
            var body = Prefabs.Body("CommandoBody(Clone)", TeamIndex.Player, new Vector3(x, 0f, 0f));
            if (stacks > 0) body.inventory.GiveItem(Riemann, stacks);
            return body;
        }

        private static GameObject Interactable(string name, bool terminal = false)
        {
            var go = Prefabs.Model(name, Vector3.zero);
            go.AddComponent<PurchaseInteraction>();
            if (terminal) go.AddComponent<ShopTerminalBehavior>();
            return go;
        }

        private static ShopTerminalBehavior Bud() => Interactable("LunarShopTerminal(Clone)", true).GetComponent<ShopTerminalBehavior>();

        private static void Hit(CharacterBody attacker, CharacterBody victim, float damage, float procCoefficient = 1f) =>
            victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker.gameObject, procCoefficient = procCoefficient });

        private static float Health(CharacterBody body) => body.healthComponent.health;

        // SingleOrDefault also fails on an object decorated twice.
        private static string Label(GameObject go) => go.GetComponentsInChildren<TextMesh>(true).SingleOrDefault()?.text;

        /// <summary>
        /// Every Prefabs model has exactly one skinned renderer, and the tint is read from its
        /// property block; Single fails if a second one was added.
        /// </summary>
        private static Color Tint(GameObject go)
        {
            var block = new MaterialPropertyBlock();
            go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single().GetPropertyBlock(block);
            return block.GetColor("_Color");
        }

        [Fact]
        public void LoadBindsTheSevenSettingsAndReadsAUsersEdit()
        {
            // Each expected entry carries a newline, so a key must match a whole line. The value 1
            // under Performance shows the user's edit was kept, not overwritten.
            string cfg = File.ReadAllText(plugin.ConfigFile);
            foreach (var line in new[] { "[Enemies]", "EnableMathEnemyVariants = True", "EnableMathShockwaves = True", "ShockwaveDamageMultiplier = 1",
                "[Performance]", "ScanIntervalSeconds = 1", "[Visuals]", "ReskinChests = True", "ReskinMultishops = True", "[Lunar item]", "AlwaysStockOneAtNewt = True" })
                Assert.Contains(line + Environment.NewLine, cfg);
            Assert.Equal(1f, EquationInvasionPlugin.EnemyScanInterval.Value);
            Assert.Contains("Equation Invasion initialized", plugin.Log);
        }

        [Fact]
        public void ScansEveryIntervalWhileARunExists()
        {
            // One frame runs before the lemurian spawns. With the 1 s interval the test expects no
            // scan by 0.92 s in all, but one by 1.12 s.
            Time.Advance(0.02f);
            var lemurian = Monster("LemurianBody(Clone)", 0f);
            Time.Advance(0.9f);
            Assert.Null(Label(lemurian.gameObject));
            Time.Advance(0.2f);
            Assert.NotNull(Label(lemurian.gameObject));
        }

        [Fact]
        public void ScanWaitsForARunClampsTheIntervalAndFollowsSceneChanges()
        {
            // Without a Run, 55 frames pass and the lemurian stays plain. World gets a new Run
            // afterwards, which the later steps and tests need.
            UnityEngine.Object.Destroy(Run.instance);
            var noRun = Monster("LemurianBody(Clone)", 0f);
            Time.Advance(1.1f);
            plugin.World.AddComponent<Run>();
            Assert.Null(Label(noRun.gameObject));

            // A 0.1 s interval is raised to a floor: there is no label after 0.42 s, but there is
            // one by 0.62 s.
            EquationInvasionPlugin.EnemyScanInterval.Value = 0.1f;
            Time.Advance(0.02f);
            var clamped = Monster("LemurianBody(Clone)", 0f);
            Time.Advance(0.4f);
            string early = Label(clamped.gameObject);
            Time.Advance(0.2f);
            EquationInvasionPlugin.EnemyScanInterval.Value = 1f;
            Assert.Null(early);
            Assert.NotNull(Label(clamped.gameObject));

            // After a scene change the next frame scans at once, whatever the interval.
            SceneManager.LoadScene("stage");
            var afterLoad = Monster("LemurianBody(Clone)", 0f);
            Time.Advance(0.02f);
            Assert.NotNull(Label(afterLoad.gameObject));
        }

        [Fact]
        public void MonstersBecomeMathVariants()
        {
            var lemurian = Monster("LemurianBody(Clone)", 100f);
            var golem = Monster("GolemBody(Clone)", 200f);
            var wisp = Monster("WispBody(Clone)", 300f);
            Time.Advance(0.1f);

            // Expected numbers: lemurian moveSpeed 7 × 1.22 = 8.54; golem health 140 because
            // RecalculateStats adds gained max health to current health; golem damage 12 × 1.22 =
            // 14.64; wisp armor 0 + 12.
            Assert.Equal("d/dx  CHAIN STALKER", Label(lemurian.gameObject));
            Assert.Equal(new Color(1f, 0.43f, 0.2f), Tint(lemurian.gameObject));
            Assert.Equal(7f * 1.22f, lemurian.moveSpeed, 4);
            Assert.Equal(1.15f, lemurian.attackSpeed, 4);
            Assert.Equal("lambda  EIGEN GOLEM", Label(golem.gameObject));
            Assert.Equal(140f, Health(golem), 3);
            Assert.Equal(12f * 1.22f, golem.damage, 4);
            Assert.Equal("INTEGRAL WISP", Label(wisp.gameObject));
            Assert.Equal(1.25f, wisp.attackSpeed, 4);
            Assert.Equal(12f, wisp.armor);

            // The label must share the camera's rotation, and the orbit must hold four particles
            // and have turned within 0.1 s.
            var label = lemurian.gameObject.GetComponentsInChildren<TextMesh>(true).Single().transform;
            Assert.Equal(Camera.main.transform.rotation, label.rotation);
            var orbit = lemurian.gameObject.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Equation_Orbit");
            Assert.Equal(4, orbit.gameObject.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name == "Equation_Particle"));
            Assert.NotEqual(Quaternion.identity, orbit.localRotation);
        }

        [Fact]
        public void VariantsSkipOtherTeamsOtherNamesConvertedBodiesAndTheSettingOff()
        {
            // The ally has a variant's name but is on the player team, and the beetle is a monster
            // with no variant, so neither is converted.
            var ally = Prefabs.Body("LemurianBody(Clone)", TeamIndex.Player, Vector3.zero);
            var beetle = Monster("BeetleBody(Clone)", 0f);
            var lemurian = Monster("LemurianBody(Clone)", 0f);
            Time.Advance(1.1f);
            Assert.Null(Label(ally.gameObject));
            Assert.Null(Label(beetle.gameObject));
            Assert.Equal("d/dx  CHAIN STALKER", Label(lemurian.gameObject));

            // With variants off, even a named monster stays plain over a full scan.
            EquationInvasionPlugin.EnemyVariants.Value = false;
            var wisp = Monster("WispBody(Clone)", 0f);
            Time.Advance(1.1f);
            EquationInvasionPlugin.EnemyVariants.Value = true;
            Assert.Null(Label(wisp.gameObject));
        }

        [Fact]
        public void VariantsPulseShockwavesOnTheServer()
        {
            // The player stands 6 units from the golem. The first pulse lands between 9.9 s and
            // 10.1 s and takes 12 × 1.22 × 0.5 = 7.32. The next lands between 21.9 s and 22.1 s,
            // for 14.64 in all.
            Monster("GolemBody(Clone)", 0f);
            var player = Player(6f);
            Time.Advance(9.9f);
            Assert.Equal(100f, Health(player));
            Time.Advance(0.2f);
            Assert.Equal(100f - 12f * 1.22f * 0.5f, Health(player), 3);
            Time.Advance(11.8f);
            Assert.Equal(100f - 12f * 1.22f * 0.5f, Health(player), 3);
            Time.Advance(0.2f);
            Assert.Equal(100f - 12f * 1.22f, Health(player), 3);
        }

        [Fact]
        public void ShockwavesSpareTheOutOfRangeTheirTeamAndThemselvesAndStopWhenTheyMayNot()
        {
            // Near is 7 units from the lemurian and takes a pulse; far is 8 units away on the
            // other side and does not. The beetle shares the lemurian's team, and the wisp is
            // killed just before its pulse, so its neighbour is spared.
            var lemurian = Monster("LemurianBody(Clone)", 0f);
            var near = Player(7f);
            var far = Player(-8f);
            var beetle = Monster("BeetleBody(Clone)", 1f);
            var deadWisp = Monster("WispBody(Clone)", 100f);
            var nearDeadWisp = Player(101f);
            Time.Advance(7.9f);
            Assert.Equal(100f, Health(near));
            deadWisp.healthComponent.health = 0f;
            Time.Advance(0.3f);
            Assert.Equal(99.2f, Health(near), 3);
            Assert.All(new[] { far, beetle, lemurian, nearDeadWisp }, body => Assert.Equal(100f, Health(body)));

            // Over 8.2 s with pulses off, and then 8.2 s with the server inactive, near's health
            // must not change.
            EquationInvasionPlugin.EnemyPulses.Value = false;
            Time.Advance(8.2f);
            EquationInvasionPlugin.EnemyPulses.Value = true;
            NetworkServer.active = false;
            Time.Advance(8.2f);
            NetworkServer.active = true;
            Assert.Equal(99.2f, Health(near), 3);

            // The pulse held back fires at once, here with a negative multiplier.
            EquationInvasionPlugin.PulseDamage.Value = -1f;
            Time.Advance(0.1f);
            EquationInvasionPlugin.PulseDamage.Value = 1f;
            Assert.Equal(99.2f, Health(near), 3);
        }

        [Fact]
        public void ChestsAndMultishopsGetTheirSkins()
        {
            var chest = Interactable("Chest1(Clone)");
            var shop = Interactable("MultiShopTerminal(Clone)");
            Time.Advance(0.02f);
            // Chests and multishop terminals each get their own label and a _Color tint on their
            // model renderer.
            Assert.Equal(ChestLabel, Label(chest));
            Assert.Equal(new Color(0.92f, 0.28f, 0.9f), Tint(chest));
            Assert.Equal(ShopLabel, Label(shop));
            Assert.Equal(new Color(0.16f, 0.75f, 1f), Tint(shop));
        }

        [Fact]
        public void SkinsFindShopsByTheirControllerDecorateOnceAndFollowTheirSettings()
        {
            // Four terminals are built. One sits under the controller, one points to it by field,
            // and one is a chest that is also under it and gets the chest skin, not the shop skin.
            // The last has no link and gets no skin.
            var controller = new GameObject("TripleShop").AddComponent<MultiShopController>();
            var underController = Interactable("ShopTerminal(Clone)", true);
            underController.transform.SetParent(controller.transform, false);
            var byField = Interactable("ShopTerminal(Clone)", true);
            byField.GetComponent<ShopTerminalBehavior>().serverMultiShopController = controller;
            var both = Interactable("Chest2(Clone)", true);
            both.transform.SetParent(controller.transform, false);
            var lone = Interactable("ShopTerminal(Clone)", true);
            Time.Advance(1.1f);
            Assert.Equal(ShopLabel, Label(underController));
            Assert.Equal(ShopLabel, Label(byField));
            Assert.Equal(ChestLabel, Label(both));
            Assert.Null(Label(lone));

            // Each pass turns on only one of the two skins, and only that object kind is
            // decorated.
            foreach (bool chests in new[] { false, true })
            {
                EquationInvasionPlugin.Chests.Value = chests;
                EquationInvasionPlugin.Shops.Value = !chests;
                var chest = Interactable("GoldChest(Clone)");
                var shop = Interactable("MultiShopTerminal(Clone)");
                Time.Advance(1.1f);
                EquationInvasionPlugin.Chests.Value = EquationInvasionPlugin.Shops.Value = true;
                Assert.Equal(chests ? ChestLabel : null, Label(chest));
                Assert.Equal(chests ? null : ShopLabel, Label(shop));
            }
        }

        [Fact]
        public void RiemannsRevengeIsALunarItemThatSlowsAttacks()
        {
            // The icon's width of 64 is read from the PNG header, and the pickup model is parked
            // at y = -10000. One stack cuts attack speed from 1 to 0.85.
            var item = Riemann;
            Assert.Equal(ItemTier.Lunar, item.tier);
            Assert.Equal(new[] { ItemTag.Damage, ItemTag.OnKillEffect }, item.tags);
            Assert.Equal("Riemann's Revenge", Language.GetString(item.nameToken));
            Assert.All(new[] { item.pickupToken, item.descriptionToken, item.loreToken }, token => Assert.NotEqual(token, Language.GetString(token)));
            Assert.Equal(64, item.pickupIconSprite.texture.width);
            Assert.True(item.pickupModelPrefab);
            Assert.Equal(-10000f, item.pickupModelPrefab.transform.position.y);
            Assert.Equal(0.85f, Player(0f, 1).attackSpeed, 4);
        }

        [Fact]
        public void AttackSpeedPenaltyCapsAtSeventyPercentFromFiveStacks()
        {
            // Four stacks: 1 − 0.15 × 4 = 0.40. Five would give 0.25 but are held at 70% off, so
            // 0.30.
            Assert.Equal(0.40f, Player(0f, 4).attackSpeed, 4);
            Assert.Equal(0.30f, Player(0f, 5).attackSpeed, 4);
        }

        [Fact]
        public void RiemannsRevengeReleasesTheSummedHitsAsABlast()
        {
            // Hits of 10 and 20, 1 s apart, sum to 30. Nothing more happens by 5.9 s, then 15 more
            // damage lands by 6.1 s (health 70 → 55). The beetle 7 units further on is not hit.
            var holder = Player(0f, 1);
            var target = Monster("BeetleBody(Clone)", 10f);
            var far = Monster("BeetleBody(Clone)", 17f);
            Hit(holder, target, 10f);
            Time.Advance(1f);
            Hit(holder, target, 20f);
            Time.Advance(4.9f);
            Assert.Equal(70f, Health(target));
            Time.Advance(0.2f);
            Assert.Equal(55f, Health(target), 3);
            Assert.Equal(100f, Health(far));
        }

        [Fact]
        public void BlastCountsOnlyDirectHitsOnOthersCapsTheSumAndFollowsStacksDeathAndLoss()
        {
            // Hits that must not count are the one on an ally, a NaN hit and one with proc 0. Wide
            // has 3 stacks and reaches a target 23 units away: 50 + 40 = 90 lost. Dying and losing
            // drop their first window when they die or lose the item, so only the later 10 counts:
            // 100 − 50 − 10 − 5 = 35.
            var holder = Player(0f, 1);
            var target = Monster("BeetleBody(Clone)", 5f);
            target.baseMaxHealth = 1e6f;
            target.RecalculateStats();
            var ally = Player(3f);
            var nanVictim = Monster("BeetleBody(Clone)", 40f);
            var wide = Player(100f, 3);
            var wideTarget = Monster("BeetleBody(Clone)", 123f);
            var dying = Player(200f, 1);
            var dyingTarget = Monster("BeetleBody(Clone)", 205f);
            var losing = Player(300f, 1);
            var losingTarget = Monster("BeetleBody(Clone)", 305f);

            Hit(holder, ally, 50f);
            Hit(holder, nanVictim, float.NaN);
            Hit(holder, target, 50f, 0f);
            Hit(wide, wideTarget, 50f);
            Hit(dying, dyingTarget, 50f);
            Hit(losing, losingTarget, 50f);
            dying.healthComponent.health = 0f;
            losing.inventory.GiveItem(Riemann, -1);
            Time.Advance(0.1f);
            dying.healthComponent.health = 100f;
            losing.inventory.GiveItem(Riemann, 1);
            Hit(dying, dyingTarget, 10f);
            Hit(losing, losingTarget, 10f);
            Time.Advance(6.2f);
            Assert.Equal(1e6f - 50f, Health(target));
            Assert.Equal(50f - 50f * 0.80f, Health(wideTarget), 3);
            Assert.Equal(35f, Health(dyingTarget), 3);
            Assert.Equal(35f, Health(losingTarget), 3);

            // 5000 is capped at 200 x 12; the blast itself (proc 0) starts no new window.
            Hit(holder, target, 5000f);
            // The 1200 is half of the 2400 cap, just as the 30 summed in the previous test gave
            // 15.
            Time.Advance(12.4f);
            Assert.Equal(1e6f - 5050f - 1200f, Health(target));
        }

        [Fact]
        public void NewtStocksTheFirstLunarBudInTheBazaar()
        {
            // On the first frame in the Bazaar, only the first bud built is stocked with Riemann's
            // Revenge.
            SceneManager.LoadScene("bazaar");
            var first = Bud();
            var second = Bud();
            Time.Advance(0.02f);
            Assert.Equal(Riemann.itemIndex, first.pickup.pickupIndex.itemIndex);
            Assert.Equal(PickupIndex.none, second.pickup.pickupIndex);
        }

        [Fact]
        public void BazaarStockIsForTheServerTheFirstAvailableBudOncePerSceneAndRetries()
        {
            // A bud outside the Bazaar, and one in the Bazaar while the server is inactive, both
            // stay unstocked.
            var elsewhere = Bud();
            Time.Advance(1.1f);
            SceneManager.LoadScene("bazaar");
            NetworkServer.active = false;
            var client = Bud();
            Time.Advance(1.1f);
            NetworkServer.active = true;
            Assert.Equal(PickupIndex.none, elsewhere.pickup.pickupIndex);
            Assert.Equal(PickupIndex.none, client.pickup.pickupIndex);

            SceneManager.LoadScene("bazaar");
            // A multishop terminal and a sold bud are skipped, and the next available bud is
            // stocked, even though it appeared after the first frame. Once that bud is sold,
            // another full scan leaves the other bud empty, because stocking happens only once per
            // scene.
            var multiShop = Interactable("MultiShopTerminal(Clone)", true).GetComponent<ShopTerminalBehavior>();
            var sold = Bud();
            sold.GetComponent<PurchaseInteraction>().available = false;
            Time.Advance(0.02f);
            var bud = Bud();
            var other = Bud();
            Time.Advance(1.1f);
            Assert.Equal(PickupIndex.none, multiShop.pickup.pickupIndex);
            Assert.Equal(PickupIndex.none, sold.pickup.pickupIndex);
            Assert.Equal(Riemann.itemIndex, bud.pickup.pickupIndex.itemIndex);
            bud.GetComponent<PurchaseInteraction>().available = false;
            Time.Advance(1.1f);
            Assert.Equal(PickupIndex.none, other.pickup.pickupIndex);
        }
    }
}
