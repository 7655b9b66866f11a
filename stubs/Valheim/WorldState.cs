// Stand-in for the game (Valheim): a text dump of the local world, which the host prints for its `state` command.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public static class WorldState
{
    private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private static string P(Vector3 p) => "(" + F(p.x) + ", " + F(p.y) + ", " + F(p.z) + ")";

    private static string Name(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

    public static string Describe()
    {
        var sb = new StringBuilder();
        ZNet net = ZNet.instance;
        sb.AppendLine("mode: " + GameWorld.Mode + (net != null && net.GetServerRPC() != null ? " (connected)" : ""));
        Player me = Player.m_localPlayer;
        Vector3 centre = me != null ? me.transform.position : Vector3.zero;
        if (me != null)
        {
            sb.AppendLine("player: " + me.GetPlayerName() + " at " + P(me.transform.position) + " health " + F(me.GetHealth()) + "/" + F(me.GetMaxHealth())
                + " stamina " + F(me.GetStamina()) + "/" + F(me.GetMaxStamina()) + " eitr " + F(me.GetEitr()) + "/" + F(me.GetMaxEitr())
                + " deaths " + me.m_deaths + " loading screens " + me.m_distantTeleports);
            sb.AppendLine("modes: god " + me.InGodMode() + ", ghost " + me.InGhostMode() + ", fly " + me.IsDebugFlying() + ", nocost " + me.PlacementCostDisabled
                + ", freefly " + GameCamera.InFreeFly());
            sb.AppendLine("food: " + string.Join(", ", me.GetFoods().Select(f => Name(f.m_name))));
            sb.AppendLine("inventory: " + string.Join(", ", me.GetInventory().GetAllItems().Select(i => Name(i.m_shared.m_name) + " x" + i.m_stack
                + (i.m_shared.m_useDurability ? " (" + F(i.m_durability) + "/" + F(i.GetMaxDurability()) + ")" : "")
                + (me.GetInventory().IsValidSlot(i.m_gridPos) ? "" : " [invalid slot]"))));
            sb.AppendLine("effects: " + string.Join(", ", me.GetSEMan().GetStatusEffects().Select(se => se.name
                + (se.m_ttl > 0f ? " " + F(se.GetRemainingTime()) + "s" : "") + (se is SE_DamageOverTime dot && dot.m_damageLeft > 0f ? " dmg " + F(dot.m_damageLeft) : ""))));
            sb.AppendLine("skills: " + string.Join(", ", me.GetSkills().GetSkillList().Where(s => s.m_level > 0f).Select(s => s.m_info.m_skill + " " + F(s.m_level))));
        }
        if (Minimap.instance != null)
        {
            sb.AppendLine("map: " + Minimap.instance.m_mode + ", explored " + (Minimap.instance.GetExploredFraction() * 100f).ToString("0.0", CultureInfo.InvariantCulture) + "%");
        }
        EnvMan env = EnvMan.instance;
        if (env != null)
        {
            sb.AppendLine("environment: " + env.GetCurrentEnvironment()?.m_name + ", day " + F(env.GetDayFraction()) + ", wind " + F(env.GetWindAngle()) + "deg "
                + F(env.GetWindIntensity()) + "; overrides: time " + (env.m_debugTimeOfDay ? F(env.m_debugTime) : "-") + ", env "
                + (string.IsNullOrEmpty(env.m_debugEnv) ? "-" : env.m_debugEnv) + ", wind " + (env.m_debugWind ? "set" : "-"));
        }
        sb.AppendLine("spawning: " + (SpawnSystem.m_nospawn ? "off" : "on") + ", net time " + (net != null ? net.GetTimeSeconds().ToString("0", CultureInfo.InvariantCulture) : "-"));
        sb.AppendLine("global keys: " + (ZoneSystem.instance != null ? string.Join(", ", ZoneSystem.instance.GetGlobalKeys()) : ""));
        RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null;
        sb.AppendLine("event: " + (ev == null ? "none" : ev.m_name + " at " + P(ev.m_pos) + " " + F(ev.m_time) + "/" + F(ev.m_duration) + "s"));
        sb.AppendLine("nearby:");
        var near = new List<(float, string)>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsPlayer())
                near.Add((Vector3.Distance(c.transform.position, centre), c.name + " lvl " + c.GetLevel() + (c.IsTamed() ? " tamed" : "") + " hp " + F(c.GetHealth()) + "/" + F(c.GetMaxHealth())));
        }
        foreach (ItemDrop item in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (item.GetComponentInParent<TombStone>() == null)
                near.Add((Vector3.Distance(item.transform.position, centre), "item " + item.name + " x" + item.m_itemData.m_stack));
        }
        foreach (Component o in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None).Cast<Component>()
            .Concat(Object.FindObjectsByType<RandomFlyingBird>(FindObjectsSortMode.None)).Concat(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)))
        {
            near.Add((Vector3.Distance(o.transform.position, centre), o.name));
        }
        foreach (TombStone t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
        {
            near.Add((Vector3.Distance(t.transform.position, centre), "tombstone of " + t.m_text));
        }
        foreach (var (d, text) in near.OrderBy(n => n.Item1))
        {
            sb.AppendLine("  " + F(d) + "m " + text);
        }
        if (Chat.instance != null)
        {
            sb.AppendLine("chat:" + (Chat.instance.m_chatText.Length > 0 ? "\n  " + Chat.instance.m_chatText.Replace("\n", "\n  ") : ""));
            sb.AppendLine("bubbles: " + string.Join(", ", Chat.instance.m_worldTexts.Select(t => t.m_textMeshField.text)));
        }
        if (net != null)
        {
            sb.AppendLine("players: " + string.Join(", ", net.GetPlayerList().Select(p => p.m_name + " " + p.m_host + " " + P(p.m_position))));
            sb.AppendLine("admins: " + string.Join(", ", net.GetAdminList()) + "; banned: " + string.Join(", ", net.GetBanList()));
        }
        return sb.ToString().TrimEnd();
    }
}
