/*
 * Tests the item, status-effect, creature and event catalogs built from the booted world, plus the
 * player roster, the admin window's tabs, localisation lookups and item category rules. OtherMod
 * simulates other plug-ins: it registers them with the BepInEx chainloader and adds prefabs from
 * Harmony postfixes on ObjectDB.Awake and ZNetScene.Awake. The tests expect each such entry to
 * name its owning mod. Harmony patches and the Jotunn registry are global, so any test that calls
 * Install undoes it with Remove in finally.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Gui;
using Xunit;

namespace ValheimAdminForge.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Another plug-in that adds an item and an effect in its own postfix on ObjectDB.Awake, and a
        /// Jotunn-registered item from a third mod.
        /// </summary>
        private static class OtherMod
        {
            public const string Guid = "test.othermod";

            public static void Install()
            {
                // Registering the plug-in lets its GUID, the Harmony owner of the postfixes, be
                // shown by display name: the tests expect Other Mod, not test.othermod.
                Chainloader.PluginInfos[Guid] = new PluginInfo { Metadata = new BepInPlugin(Guid, "Other Mod", "1.0.0") };
                // An entry under Jotunn's GUID goes in as well; the axe's owner is expected to
                // come from Jotunn's registry (Axe Pack) rather than from Harmony.
                Chainloader.PluginInfos["com.jotunn.jotunn"] = new PluginInfo { Metadata = new BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.0.0") };
                // Both patches are made under the plug-in's own Harmony id, which the attribution
                // diagnostic is expected to list next to Admin Forge's id.
                new Harmony(Guid).Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
                    postfix: new HarmonyMethod(typeof(OtherMod), nameof(Postfix)));
                new Harmony(Guid).Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)),
                    postfix: new HarmonyMethod(typeof(OtherMod), nameof(ScenePostfix)));
            }

            /// <summary>
            /// Adds an inactive creature prefab to the scene's list after Awake, so the creature
            /// catalog sees it as non-vanilla and owned by Other Mod.
            /// </summary>
            private static void ScenePostfix(ZNetScene __instance)
            {
                var beast = new GameObject("OtherBeast");
                beast.SetActive(false);
                beast.AddComponent<Character>().m_name = "$enemy_otherbeast";
                __instance.m_prefabs.Add(beast);
            }

            public static void Remove()
            {
                // UnpatchAll with an id removes only that owner's patches, leaving Admin Forge's
                // own in place.
                new Harmony(Guid).UnpatchAll(Guid);
                // The registry is static, so without this the axe entry would carry over into
                // later tests.
                Jotunn.Utils.ModRegistry.Items.Clear();
            }

            /// <summary>
            /// Builds an inactive one-handed-weapon prefab with a single 8×8 icon; its $item_ token
            /// has no translation, so the catalog is expected to show the prefab name instead.
            /// </summary>
            private static GameObject Item(string name)
            {
                var go = new GameObject(name);
                go.SetActive(false);
                var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_" + name.ToLowerInvariant();
                shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                shared.m_icons = new[] { Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero) };
                return go;
            }

            /// <summary>
            /// Adds two items and one status effect to ObjectDB after its Awake; the axe is also
            /// listed in Jotunn's registry under a different source mod.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                __instance.m_items.Add(Item("OtherSword"));
                GameObject axe = Item("JotunnAxe");
                __instance.m_items.Add(axe);
                Jotunn.Utils.ModRegistry.Items.Add(new Jotunn.Utils.CustomItem { ItemPrefab = axe, SourceMod = new BepInPlugin("axes", "Axe Pack", "1.0") });
                var buff = ScriptableObject.CreateInstance<StatusEffect>();
                buff.name = "OtherBuff";
                buff.m_name = "$se_otherbuff";
                __instance.m_StatusEffects.Add(buff);
            }
        }

        [Fact]
        public void ItemsEffectsAndCreatures_ComeOutVanillaOrModded_WithTheOwningMod()
        {
            // The diagnostic logs the owners once per run, at the first Awake.
            foreach (string flag in new[] { "_itemsLogged", "_creaturesLogged" })
                typeof(ModAttributionDiagnostic).GetField(flag, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            try
            {
                // beforeBoot installs the other mod before the world boots, so its postfixes take
                // part in the first Awake.
                using (var w = new TestWorld(beforeBoot: OtherMod.Install))
                {
                    Assert.Contains("Info: Admin Forge: mod-attribution check — ObjectDB.Awake patched by: com.lansafen.valheimadminforge, test.othermod", w.Log);
                    CreatureEntry beast = CreatureCatalog.ByPrefab("OtherBeast");
                    Assert.Equal((false, "Other Mod"), (beast.IsVanilla, beast.ModName));

                    ItemEntry wood = ItemCatalog.ByPrefab("Wood");
                    // A vanilla entry has an empty mod name, a localised display name and, for
                    // wood, the Resources category.
                    Assert.Equal((ItemOrigin.Vanilla, "", "Wood", ItemCategory.Resources), (wood.Origin, wood.ModName, wood.DisplayName, wood.Category));
                    ItemEntry sword = ItemCatalog.ByPrefab("OtherSword");
                    Assert.Equal((ItemOrigin.Modded, "Other Mod", "OtherSword"), (sword.Origin, sword.ModName, sword.DisplayName));
                    // Jotunn's registry wins over the Harmony owner for the item it knows.
                    Assert.Equal("Axe Pack", ItemCatalog.ByPrefab("JotunnAxe").ModName);

                    // Status effects are keyed by the stable hash of their internal name; vanilla
                    // Poison shows its localised name, Poisoned.
                    StatusEffectEntry poison = StatusEffectCatalog.ByHash("Poison".GetStableHashCode());
                    Assert.Equal((true, "", "Poisoned"), (poison.IsVanilla, poison.ModName, poison.DisplayName));
                    // The buff's token is untranslated, so its display name falls back to the
                    // internal name.
                    StatusEffectEntry buff = StatusEffectCatalog.Entries.Single(e => e.InternalName == "OtherBuff");
                    Assert.Equal((false, "Other Mod", "OtherBuff"), (buff.IsVanilla, buff.ModName, buff.DisplayName));
                }
            }
            finally
            {
                OtherMod.Remove();
            }
        }

        [Fact]
        public void CreaturesEventsAndRoster_ComeFromTheWorld()
        {
            using (new TestWorld())
            {
                CreatureEntry boar = CreatureCatalog.ByPrefab("Boar");
                Assert.Equal((true, true, false, Character.Faction.AnimalsVeg), (boar.IsVanilla, boar.IsTameable, boar.IsBoss, boar.Faction));
                Assert.True(CreatureCatalog.ByPrefab("Eikthyr").IsBoss);
                // The Player prefab is kept out of the creature catalog.
                Assert.Null(CreatureCatalog.ByPrefab("Player"));

                EventEntry army = EventCatalog.ByName("army_eikthyr");
                Assert.Equal(new[] { "defeated_eikthyr" }, army.RequiredKeys);
                // Spawns are compared as a distinct sorted set, so repeated or reordered spawn
                // entries do not matter.
                Assert.Equal(new[] { "Boar", "Neck" }, army.Spawns.Distinct().OrderBy(s => s));
                Assert.Equal("Eikthyr rallies the creatures of the forest", army.StartMessage);

                // Once Ann joins at a set position, the roster holds the host, marked IsSelf and
                // keyed by its own character ZDOID, and Ann.
                TestWorld.Join("Steam_76561198000000002", "Ann", new Vector3(50f, 3f, 7f));
                var players = PlayerRoster.Players;
                Assert.Equal(2, players.Count);
                PlayerRef me = players.Single(p => p.IsSelf), ann = players.Single(p => !p.IsSelf);
                Assert.Equal((TestWorld.Me.GetZDOID(), "Steam_76561198000000001"), (me.CharacterId, me.PlatformId));
                Assert.Equal(("Ann", "Steam_76561198000000002", new Vector3(50f, 3f, 7f)), (ann.Name, ann.PlatformId, ann.Position));
            }
        }

        [Fact]
        public void Tabs_ShowTheCatalogs()
        {
            using (new TestWorld())
            {
                // With the window open, EngineLoop can click tabs and read the rendered Screen
                // text.
                AdminWindow.IsOpen = true;
                // The tabs keep their filters between worlds, so each is cleared first.
                foreach (var (tab, row) in new[] { ("Items", "[Bronze axe   V · OneHandedWeapon]"), ("Effects", "[Poisoned   V · Poison · poison]"),
                    ("Creatures", "[Boar   V · AnimalsVeg · 10 hp]"), ("Events", "[army_eikthyr   Meadows · 120s]"), ("Players", "[Admin (you)   (") })
                {
                    EngineLoop.Click(tab);
                    EngineLoop.Type(1, "");
                    TestWorld.Frames(3);
                    // Contains checks only that some line on screen holds this row text.
                    Assert.Contains(row, EngineLoop.Screen);
                }
            }
        }

        [Fact]
        public void Loc_OverrideFileWins_MissingKeysFallBack()
        {
            using (var w = new TestWorld())
            {
                Directory.CreateDirectory(Loc.OverrideDir);
                // The # line is a comment and spaces around = are trimmed; broken uses the
                // placeholder {5} although only one argument is given.
                File.WriteAllText(Path.Combine(Loc.OverrideDir, "de.txt"), "# Deutsch\ngreet = Hallo {0}\nbroken=Kaputt {5}\n");
                // The setting is expected to be trimmed and matched regardless of case, selecting
                // de.txt.
                PluginConfig.Language.Value = " DE ";
                TestWorld.Frames(1);
                Assert.Equal("Hallo Ann", Loc.T("greet", "Ann"));
                // A format that cannot be filled returns its raw text instead of throwing.
                Assert.Equal("Kaputt {5}", Loc.T("broken", "x"));
                // A key found nowhere comes back as the key itself.
                Assert.Equal("missing", Loc.T("missing"));

                // Auto follows the game's language (English here): no override file, embedded English.
                PluginConfig.Language.Value = "Auto";
                TestWorld.Frames(1);
                // greet exists only in de.txt, so under English the key itself is returned.
                Assert.Equal("greet", Loc.T("greet"));
                // None of these lookups, the unfillable format included, is expected to log a
                // [loc] line.
                Assert.DoesNotContain(w.Log, l => l.Contains("[loc]"));
            }
        }

        [Fact]
        public void Rules_CategoryMapping()
        {
            // Pins the enum's names and their order, not just the set.
            Assert.Equal(new[] { "Weapons", "Armor", "Food", "Resources", "Other" }, Enum.GetNames(typeof(ItemCategory)));
            // One or two types per category, including edge types such as torches, trinkets and
            // non-equipable ammo.
            foreach (var (type, category) in new[]
            {
                (ItemDrop.ItemData.ItemType.Torch, ItemCategory.Weapons), (ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemCategory.Weapons),
                (ItemDrop.ItemData.ItemType.Shield, ItemCategory.Armor), (ItemDrop.ItemData.ItemType.Trinket, ItemCategory.Armor),
                (ItemDrop.ItemData.ItemType.Fish, ItemCategory.Food), (ItemDrop.ItemData.ItemType.AmmoNonEquipable, ItemCategory.Resources),
                (ItemDrop.ItemData.ItemType.Tool, ItemCategory.Other), (ItemDrop.ItemData.ItemType.Trophy, ItemCategory.Other),
            })
                Assert.Equal(category, ItemEntry.Categorize(type));
        }

        [Fact]
        public void Rules_CatalogLocFallbacks()
        {
            // Shuts down any running world so the first lookup finds no Localization instance.
            GameWorld.Shutdown();
            Assert.Equal("fb", CatalogLoc.ResolveOr("$item_wood", "fb"));   // no Localization yet
            using (new TestWorld())
            {
                Assert.Equal("Wood", CatalogLoc.ResolveOr("$item_wood", "fb"));
                // Unknown and empty tokens both give the fallback; Resolve, which has none, gives
                // an empty string.
                Assert.Equal("fb", CatalogLoc.ResolveOr("$item_nothing", "fb"));
                Assert.Equal("fb", CatalogLoc.ResolveOr("", "fb"));
                Assert.Equal("", CatalogLoc.Resolve("$item_nothing"));
            }
        }

        [Fact]
        public void Rules_CatalogsRebuildAfterAwake()
        {
            // -1 shows beforeBoot never ran; the callback replaces it with the event count read
            // before boot.
            int events = -1;
            try
            {
                using (new TestWorld(beforeBoot: () => events = EventCatalog.Entries.Count))
                {
                    Assert.Equal(0, events);
                    Assert.NotEmpty(EventCatalog.Entries);
                    Assert.Null(ItemCatalog.ByPrefab("OtherSword"));
                    // Versions are taken before a second boot inside the same world.
                    int items = ItemCatalog.Version, creatures = CreatureCatalog.Version;

                    OtherMod.Install();
                    // Booting again runs Awake again, now with OtherMod's postfixes; the catalogs
                    // are expected to rebuild, raising both versions and picking up the new item.
                    GameWorld.Boot(WorldMode.ListenHost, Paths.GameRootPath);
                    Assert.True(ItemCatalog.Version > items && CreatureCatalog.Version > creatures);
                    Assert.NotNull(ItemCatalog.ByPrefab("OtherSword"));
                }
            }
            finally
            {
                OtherMod.Remove();
            }
        }
    }
}
