// Stand-in for the game (Valheim): the world content (items, status effects, creatures, events, weather, skills, English texts) and what is placed near the spawn point.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Biome = Heightmap.Biome;

internal static class Content
{
    // prefab | item type | English name | description | stack | weight | value | durability | skill | damage (type=amount) | food hp/stamina/eitr/seconds
    private static readonly string[] s_items =
    {
        "AxeBronze|OneHandedWeapon|Bronze axe|Good for trees and foes.|1|2|0|150|Axes|slash=40,chop=35",
        "SwordIron|OneHandedWeapon|Iron sword|A well-balanced blade.|1|1.5|0|200|Swords|slash=55",
        "KnifeFlint|OneHandedWeapon|Flint knife|Quick and crude.|1|0.3|0|50|Knives|slash=8,pierce=8",
        "Bow|Bow|Crude bow|Bend it, loose it.|1|1|0|50|Bows|pierce=22",
        "SledgeStagbreaker|TwoHandedWeapon|Stagbreaker|A heavy antler hammer.|1|6|0|100|Clubs|blunt=20",
        "AtgeirBronze|Attach_Atgeir|Bronze atgeir|Keeps foes at bay.|1|2.5|0|175|Polearms|pierce=55",
        "Torch|Torch|Torch|Light and a little fire.|1|1|0|20|Clubs|blunt=2,fire=4",
        "HelmetLeather|Helmet|Leather helmet|Keeps the rain off.|1|1|0|200",
        "ArmorLeatherChest|Chest|Leather tunic|Stitched deer hide.|1|5|0|200",
        "ArmorLeatherLegs|Legs|Leather pants|Sturdy legs.|1|5|0|200",
        "CapeDeerHide|Shoulder|Deer hide cape|Warm enough for the meadows.|1|1|0|200",
        "ShieldWood|Shield|Wood shield|Planks and a handle.|1|4|0|200",
        "BeltStrength|Utility|Megingjord|Lets you carry more.|1|1|0|0",
        "CookedMeat|Consumable|Cooked boar meat|Juicy and hot.|10|0.5|2|0|||30/10/0/1200",
        "Raspberry|Consumable|Raspberries|Sweet red berries.|10|0.1|1|0|||7/20/0/600",
        "YggdrasilPorridge|Consumable|Yggdrasil porridge|Tastes of magic.|10|1|5|0|||27/13/80/1800",
        "MeadHealthMinor|Consumable|Minor healing mead|Restores some health.|10|1|10|0",
        "Fish1|Fish|Perch|A fish from the meadow lakes.|20|1|5|0",
        "Wood|Material|Wood|Logs and branches.|50|2|1|0",
        "Stone|Material|Stone|Grey and heavy.|50|2|1|0",
        "DeerHide|Material|Deer hide|Soft and tough.|50|1|2|0",
        "CopperOre|Material|Copper ore|Too heavy for portals.|30|10|5|0",
        "ArrowWood|Ammo|Wood arrow|Fire-hardened points.|100|0.1|1|0",
        "ArrowFlint|Ammo|Flint arrow|Flint-tipped.|100|0.1|1|0",
        "Hammer|Tool|Hammer|Build and repair.|1|2|5|100",
        "Hoe|Tool|Hoe|Level the ground.|1|2|5|100",
        "TrophyBoar|Trophy|Boar trophy|A boar's head.|20|2|5|0",
        "TrophyEikthyr|Trophy|Eikthyr trophy|The antlers of the first boss.|1|5|0|0",
        "Coins|Misc|Coins|Shiny and round.|999|0|1|0",
        "Ruby|Misc|Ruby|A gem that traders like.|20|0.1|20|0",
    };

    public static readonly List<GameObject> Items = new List<GameObject>();
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<StatusEffect> Effects = new List<StatusEffect>();
    private static Texture2D s_atlas;
    private static int s_nextIcon;
    private static Localization s_loc;

    // Builds every prefab (inactive templates), effect and text; the lists feed ObjectDB and ZNetScene.
    public static void Build(Localization loc)
    {
        Items.Clear();
        Prefabs.Clear();
        Effects.Clear();
        s_loc = loc;
        s_atlas = new Texture2D(64, 64) { filterMode = FilterMode.Point, name = "icons" };
        s_nextIcon = 0;
        foreach (string row in s_items)
        {
            Item(row.Split('|'));
        }
        Get("Fish1").AddComponent<Fish>();
        Get("CopperOre").GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;

        Effect<SE_Poison>("Poison", "Poisoned", "Poison eats at your health.", "poison", 10f);
        Effect<SE_Burning>("Burning", "Burning", "You are on fire.", "fire", 0f);
        Effect<SE_Frost>("Frost", "Frozen", "Frost slows you and hurts.", "frost", 5f).m_speedModifier = -0.3f;
        StatusEffect rested = Effect<StatusEffect>("Rested", "Rested", "Stamina and health come back faster.", "rested", 480f, "You feel rested");
        rested.m_staminaRegenMultiplier = rested.m_healthRegenMultiplier = 1.5f;
        Effect<StatusEffect>("Wet", "Wet", "Stamina comes back slower.", "weather", 120f, "You are wet").m_staminaRegenMultiplier = 0.85f;
        Effect<StatusEffect>("Cold", "Cold", "Health comes back slower.", "weather", 5f, "You are cold").m_healthRegenMultiplier = 0.5f;
        Effect<StatusEffect>("GP_Eikthyr", "Eikthyr's power", "You run faster for a while.", "guardianpower", 300f).m_speedModifier = 0.2f;
        Effect<StatusEffect>("SoftDeath", "No skill loss", "Dying again soon costs no skills.", "", 600f);

        Creature("Boar", Character.Faction.AnimalsVeg, 10f, 5f, true);
        Creature("Deer", Character.Faction.AnimalsVeg, 10f, 0f);
        Creature("Wolf", Character.Faction.MountainMonsters, 80f, 20f, true);
        Creature("Greyling", Character.Faction.ForestMonsters, 20f, 4f);
        Creature("Neck", Character.Faction.ForestMonsters, 5f, 3f);
        Creature("Skeleton", Character.Faction.Undead, 40f, 10f);
        Creature("Troll", Character.Faction.ForestMonsters, 600f, 50f);
        Character eikthyr = Creature("Eikthyr", Character.Faction.Boss, 500f, 30f).GetComponent<Character>();
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";
        eikthyr.GetComponent<BaseAI>().m_aggravatable = false;

        Player p = Prefab("Player").AddComponent<Player>();
        p.m_name = "$player";
        p.m_faction = Character.Faction.Players;
        p.m_health = 25f;
        Prefab("Player_tombstone").AddComponent<TombStone>();
        Prefab("Crow").AddComponent<RandomFlyingBird>();
        Prefab("piece_workbench").AddComponent<Piece>().m_name = "$piece_workbench";

        Skills.s_skillDefs = new List<Skills.SkillDef>();
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (t != Skills.SkillType.None && t != Skills.SkillType.All)
            {
                Skills.s_skillDefs.Add(new Skills.SkillDef { m_skill = t });
                Word("skill_" + t.ToString().ToLowerInvariant(), System.Text.RegularExpressions.Regex.Replace(t.ToString(), "(?<=[a-z])(?=[A-Z])", " "));
            }
        }
        Word("player", "Viking");
        Word("piece_workbench", "Workbench");
        Word("msg_youdied", "You died");
        Word("msg_skillup", "Skill improved");
        Word("msg_loading", "Loading the area...");
    }

    public static GameObject Get(string name) => Prefabs.Find(p => p.name == name);

    private static void Word(string key, string text) => s_loc.AddWord(key, text);

    // An inactive template with its network view.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Prefabs.Add(go);
        return go;
    }

    // One 8x8 cell of the shared icon atlas, its colour from the icon number.
    private static Sprite Icon()
    {
        int i = s_nextIcon++;
        int cx = i % 8 * 8, cy = i / 8 % 8 * 8;
        var fill = new Color(0.3f + 0.1f * (i % 7), 0.3f + 0.15f * (i % 5), 0.3f + 0.2f * (i % 3));
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                s_atlas.SetPixel(cx + x, cy + y, x == 0 || y == 0 || x == 7 || y == 7 ? Color.black : fill);
            }
        }
        return Sprite.Create(s_atlas, new Rect(cx, cy, 8, 8), new Vector2(0.5f, 0.5f));
    }

    private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private static void Item(string[] f)
    {
        GameObject go = Prefab(f[0]);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        string key = "item_" + f[0].ToLowerInvariant();
        s.m_name = "$" + key;
        s.m_description = "$" + key + "_description";
        s.m_itemType = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), f[1]);
        s.m_icons = new[] { Icon() };
        s.m_maxStackSize = int.Parse(f[4]);
        s.m_maxQuality = s.m_maxStackSize == 1 ? 4 : 1;
        s.m_weight = F(f[5]);
        s.m_value = int.Parse(f[6]);
        s.m_maxDurability = drop.m_itemData.m_durability = F(f[7]);
        s.m_useDurability = s.m_maxDurability > 0f;
        if (f.Length > 8 && f[8].Length > 0)
        {
            s.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), f[8]);
            foreach (string d in f[9].Split(','))
            {
                float v = F(d.Split('=')[1]);
                switch (d.Split('=')[0])
                {
                    case "slash": s.m_damages.m_slash = v; break;
                    case "chop": s.m_damages.m_chop = v; break;
                    case "pierce": s.m_damages.m_pierce = v; break;
                    case "blunt": s.m_damages.m_blunt = v; break;
                    case "fire": s.m_damages.m_fire = v; break;
                }
            }
        }
        if (f.Length > 10)
        {
            string[] food = f[10].Split('/');
            s.m_food = F(food[0]);
            s.m_foodStamina = F(food[1]);
            s.m_foodEitr = F(food[2]);
            s.m_foodBurnTime = F(food[3]);
        }
        drop.m_itemData.m_dropPrefab = go;
        Word(key, f[2]);
        Word(key + "_description", f[3]);
        Items.Add(go);
    }

    private static T Effect<T>(string name, string en, string tooltip, string category, float ttl, string start = null) where T : StatusEffect
    {
        T se = ScriptableObject.CreateInstance<T>();
        string key = "se_" + name.ToLowerInvariant();
        se.name = name;
        se.m_name = "$" + key + "_name";
        se.m_tooltip = "$" + key + "_tooltip";
        se.m_category = category;
        se.m_ttl = ttl;
        se.m_icon = Icon();
        se.m_startMessage = start != null ? "$" + key + "_start" : "";
        Word(key + "_name", en);
        Word(key + "_tooltip", tooltip);
        if (start != null)
        {
            Word(key + "_start", start);
        }
        Effects.Add(se);
        return se;
    }

    private static GameObject Creature(string prefab, Character.Faction faction, float health, float damage, bool tameable = false)
    {
        GameObject go = Prefab(prefab);
        Character c = go.AddComponent<Character>();
        c.m_name = "$enemy_" + prefab.ToLowerInvariant();
        c.m_faction = faction;
        c.m_health = health;
        go.AddComponent<BaseAI>().m_attackDamage = damage;
        if (tameable)
        {
            go.AddComponent<Tameable>();
        }
        Word("enemy_" + prefab.ToLowerInvariant(), prefab);
        return go;
    }

    public static List<EnvSetup> Environments() => new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear", m_windMin = 0.1f, m_windMax = 0.4f },
        new EnvSetup { m_name = "Twilight_Clear", m_windMax = 0.3f, m_isColdAtNight = true },
        new EnvSetup { m_name = "Misty", m_windMax = 0.2f },
        new EnvSetup { m_name = "LightRain", m_isWet = true, m_windMin = 0.2f },
        new EnvSetup { m_name = "Rain", m_isWet = true, m_windMin = 0.4f, m_windMax = 0.8f },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_windMin = 0.7f, m_windMax = 1f },
        new EnvSetup { m_name = "Snow", m_isCold = true, m_windMin = 0.2f, m_windMax = 0.6f },
        new EnvSetup { m_name = "SnowStorm", m_isCold = true, m_isFreezing = true, m_windMin = 0.8f, m_windMax = 1f },
    };

    public static List<string> WeatherCycle() => new List<string> { "Clear", "Twilight_Clear", "Clear", "Misty", "LightRain", "Clear", "Rain", "ThunderStorm" };

    private static SpawnSystem.SpawnData Spawn(string prefab, int count, Biome biome, int maxLevel = 1, bool day = true)
        => new SpawnSystem.SpawnData { m_name = prefab, m_prefab = Get(prefab), m_maxSpawned = count, m_biome = biome, m_maxLevel = maxLevel, m_spawnAtDay = day };

    public static List<SpawnSystem.SpawnData> NaturalSpawns() => new List<SpawnSystem.SpawnData>
    {
        Spawn("Boar", 2, Biome.Meadows, 2),
        Spawn("Deer", 1, Biome.Meadows | Biome.BlackForest),
        Spawn("Neck", 1, Biome.Meadows, 2, false),
        Spawn("Greyling", 2, Biome.Meadows | Biome.BlackForest, 1, false),
    };

    private static RandomEvent Event(string name, string start, string end, float duration, Biome biome, string key, string env, params SpawnSystem.SpawnData[] spawns)
    {
        Word("event_" + name + "_start", start);
        Word("event_" + name + "_end", end);
        return new RandomEvent
        {
            m_name = name,
            m_startMessage = "$event_" + name + "_start",
            m_endMessage = "$event_" + name + "_end",
            m_duration = duration,
            m_biome = biome,
            m_requiredGlobalKeys = key != null ? new List<string> { key } : new List<string>(),
            m_forceEnvironment = env,
            m_spawn = new List<SpawnSystem.SpawnData>(spawns),
        };
    }

    public static List<RandomEvent> Events() => new List<RandomEvent>
    {
        Event("army_eikthyr", "Eikthyr rallies the creatures of the forest", "The creatures are calming down", 120f, Biome.Meadows,
            "defeated_eikthyr", "ThunderStorm", Spawn("Boar", 4, Biome.Meadows, 2), Spawn("Neck", 2, Biome.Meadows)),
        Event("foresttrolls", "The ground is shaking", "The trolls are leaving", 80f, Biome.BlackForest, "defeated_gdking", "Misty", Spawn("Troll", 1, Biome.BlackForest)),
        Event("skeletons", "Skeleton surprise!", "The dead rest again", 90f, Biome.Meadows | Biome.BlackForest | Biome.Swamp,
            "defeated_bonemass", "", Spawn("Skeleton", 3, Biome.Meadows, 2)),
        Event("wolves", "You are being hunted", "The wolves are gone", 90f, Biome.Meadows | Biome.BlackForest | Biome.Mountain,
            "defeated_dragon", "Snow", Spawn("Wolf", 3, Biome.Mountain, 2)),
        Event("greylings", "The forest is moving...", "The forest is quiet again", 60f, Biome.Meadows, null, "", Spawn("Greyling", 3, Biome.Meadows)),
    };

    private static ItemDrop.ItemData Data(string prefab) => Get(prefab).GetComponent<ItemDrop>().m_itemData.Clone();

    // A fresh character: worn gear, some resources, two foods eaten, a few skills, rested; a torch stuck off the grid.
    public static void Outfit(Player p)
    {
        Inventory inv = p.GetInventory();
        foreach (string prefab in new[] { "AxeBronze", "ArmorLeatherChest", "Wood", "Raspberry", "CookedMeat" })
        {
            inv.AddItem(Get(prefab), prefab == "Wood" ? 20 : prefab == "Raspberry" ? 5 : 1);
        }
        foreach (ItemDrop.ItemData item in inv.GetAllItems().FindAll(i => i.m_shared.m_useDurability))
        {
            item.m_equipped = true;
            item.m_durability = item.GetMaxDurability() * 0.4f;
        }
        inv.AddItem(Data("Torch"), new Vector2i(inv.GetWidth(), 0));
        p.EatFood(Data("CookedMeat"));
        p.EatFood(Data("YggdrasilPorridge"));
        Skills skills = p.GetSkills();
        skills.GetSkill(Skills.SkillType.Axes).m_level = 12f;
        skills.GetSkill(Skills.SkillType.WoodCutting).m_level = 15f;
        skills.GetSkill(Skills.SkillType.Run).m_level = 8f;
        p.GetSEMan().AddStatusEffect("Rested".GetStableHashCode());
        p.SetHealth(p.GetMaxHealth());
        p.AddStamina(p.GetMaxStamina());
        p.AddEitr(p.GetMaxEitr());
    }

    private static GameObject Place(string prefab, float x, float z, float above = 0f)
        => Object.Instantiate(Get(prefab), GameWorld.Ground(new Vector3(x, 0f, z)) + Vector3.up * above, Quaternion.identity);

    // Near the spawn point: a few wild creatures (hostile ones out of sight), a tamed wolf, items, fish, birds, a tombstone, a workbench.
    public static void PlaceObjects()
    {
        Place("Boar", 6f, 8f);
        Place("Deer", 12f, -6f);
        Place("Greyling", 30f, 25f);
        Place("Neck", -28f, -22f);
        Place("Wolf", -5f, 4f).GetComponent<Tameable>().Tame();
        Place("Wood", 3f, -2f).GetComponent<ItemDrop>().m_itemData.m_stack = 5;
        Place("Stone", -3f, -3f).GetComponent<ItemDrop>().m_itemData.m_stack = 3;
        Place("Coins", 2f, 3f).GetComponent<ItemDrop>().m_itemData.m_stack = 25;
        Object.Instantiate(Get("Fish1"), new Vector3(10f, WorldGenerator.waterLevel - 0.5f, -14f), Quaternion.identity);
        Object.Instantiate(Get("Fish1"), new Vector3(12f, WorldGenerator.waterLevel - 0.5f, -12f), Quaternion.identity);
        Place("Crow", 0f, 10f, 15f);
        Place("Crow", 5f, -10f, 18f);
        Place("piece_workbench", 5f, -5f);
        ItemDrop.ItemData sword = Data("SwordIron");
        sword.m_durability = 50f;
        ItemDrop.ItemData coins = Data("Coins");
        coins.m_stack = 10;
        TombStone.Create(GameWorld.Ground(new Vector3(-4f, 0f, -6f)), "Old Bob", new[] { sword, coins });
    }
}
