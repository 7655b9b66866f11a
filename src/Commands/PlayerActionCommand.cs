/*
 * Carries one of eighteen named actions from an operator to the chosen player's client and
 * performs it there. BuildArgs packs action name, target character, a spare int, a float and a
 * string; Validate on the server checks the name, normalises the radius or skill amount held in
 * the float, checks the skill name, resolves the target peer and repacks the payload without the
 * target. Apply on the target client reads that payload and acts on the local player, toggling
 * cheat modes, healing, changing skills or map state, or sweeping nearby creatures. A Harmony
 * prefix on Character.RaiseSkill stops tamed characters that lack a Tameable component from
 * raising skills.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Commands
{
    /// <summary>
    /// Player actions and area sweeps, executed on the target player's client.
    /// The server checks the action name, clamps the sweep radius to
    /// 1..PluginConfig.ServerMaxActionRadius (20 when missing), checks skill names
    /// and clamps skill raise amounts to -100..100. Sweeps use radial distance
    /// around the player.
    /// </summary>
    internal sealed class PlayerActionCommand : IAdminCommand
    {
        public const string CommandName = "player_action";

        public const string God = "god";
        public const string Ghost = "ghost";
        public const string Fly = "fly";
        public const string NoCost = "nocost";
        public const string Heal = "heal";
        public const string Die = "die";
        public const string Puke = "puke";
        public const string RepairAll = "repairall";
        public const string CleanInventory = "inventoryclean";
        public const string ExploreMap = "exploremap";
        public const string ResetMap = "resetmap";
        public const string RaiseSkill = "raiseskill";
        public const string ResetSkill = "resetskill";
        public const string KillAll = "killall";
        public const string KillEnemies = "killenemies";
        public const string KillTame = "killtame";
        public const string Tame = "tame";
        public const string Aggravate = "aggravate";

        /// <summary>
        /// Request names must match one of these exactly; comparison is ordinal, so "God" with a
        /// capital is refused.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            God, Ghost, Fly, NoCost, Heal, Die, Puke, RepairAll, CleanInventory,
            ExploreMap, ResetMap, RaiseSkill, ResetSkill,
            KillAll, KillEnemies, KillTame, Tame, Aggravate
        };

        /// <summary>
        /// Only these actions treat the float as a radius in metres, so only these get the radius
        /// default and clamp in Validate.
        /// </summary>
        private static readonly HashSet<string> RadiusActions = new HashSet<string>(StringComparer.Ordinal)
        {
            KillAll, KillEnemies, KillTame, Tame, Aggravate
        };

        /// <summary>
        /// For these actions the string must name a skill; the float matters only for raiseskill.
        /// </summary>
        private static readonly HashSet<string> SkillActions = new HashSet<string>(StringComparer.Ordinal)
        {
            RaiseSkill, ResetSkill
        };

        public string Name { get { return CommandName; } }
        public ExecutionSite Site { get { return ExecutionSite.TargetClient; } }

        public bool TryGetMoveDestination(ZPackage execArgs, out Vector3 dest)
        {
            dest = default(Vector3);
            return false;
        }

        /// <summary>Client-side packer for the player action / area sweep payload.</summary>
        public static ZPackage BuildArgs(string actionId, ZDOID target, int i, float f, string s)
        {
            // Field order must match the reads at the top of Validate.
            ZPackage z = new ZPackage();
            z.Write(actionId ?? string.Empty);
            z.Write(target);
            z.Write(i);
            z.Write(f);
            z.Write(s ?? string.Empty);
            return z;
        }

        public bool Validate(in AdminRequestContext ctx, ZPackage args, out long targetPeerId, out ZPackage execArgs, out string error)
        {
            targetPeerId = 0;
            execArgs = null;
            error = null;

            // The target is read here but not forwarded, because routing to the target peer
            // happens on the server from targetPeerId.
            string actionId = args.ReadString();
            ZDOID target = args.ReadZDOID();
            int i = args.ReadInt();
            float f = args.ReadSingle();
            string str = args.ReadString();

            if(!Known.Contains(actionId))
            {
                error = "unknown action '" + actionId + "'";
                return false;
            }

            if(RadiusActions.Contains(actionId))
            {
                // A missing or non-positive radius becomes 20 before clamping; with a configured
                // maximum of 30, -5 becomes 20, 0.5 becomes 1 and 50 becomes 30.
                if(float.IsNaN(f) || f <= 0f) f = 20f;
                f = Mathf.Clamp(f, 1f, PluginConfig.ServerMaxActionRadius.Value);
            }

            if(SkillActions.Contains(actionId))
            {
                if(string.IsNullOrEmpty(str) || !IsValidSkill(str))
                {
                    error = "unknown skill '" + str + "'";
                    return false;
                }

                if(actionId == RaiseSkill)
                {
                    // NaN becomes 1, then the change is held to -100..100; resetskill keeps its
                    // float unchanged because Apply ignores it.
                    f = Mathf.Clamp(float.IsNaN(f) ? 1f : f, -100f, 100f);
                }
            }

            // Resolved after the argument checks, so a bad action or skill is refused without
            // looking up the target.
            if(!Targeting.Resolve(in ctx, target, out targetPeerId, out error)) return false;

            // For example "killenemies r=15 -> <target>" or "raiseskill Swords 10 -> <target>".
            AuditLog.Detail =
                actionId +
                (RadiusActions.Contains(actionId) ? string.Format(" r={0:0}", f) : "") +
                (SkillActions.Contains(actionId) ? " " + str : "") +
                (actionId == RaiseSkill ? string.Format(" {0:0}", f) : "") +
                " -> " + AuditLog.Target(in ctx, targetPeerId);

            // The target is left out; Apply reads action, spare int, float and string in this
            // order.
            execArgs = new ZPackage();
            execArgs.Write(actionId);
            execArgs.Write(i);
            execArgs.Write(f);
            execArgs.Write(str ?? string.Empty);
            return true;
        }

        public void Apply(ZPackage args)
        {
            string actionId = args.ReadString();
            args.ReadInt(); // reserved
            float f = args.ReadSingle();
            string str = args.ReadString();

            // Without a local player, for instance before a character is spawned, the action is
            // dropped silently.
            Player player = Player.m_localPlayer;
            if(player == null) return;

            switch(actionId)
            {
                // These cases are toggles, not setters, so sending the same action twice restores
                // the original state.
                case God:
                    player.SetGodMode(!player.InGodMode());
                    Toast(player, "God mode: " + player.InGodMode());
                    break;

                case Ghost:
                    player.SetGhostMode(!player.InGhostMode());
                    Toast(player, "Ghost mode: " + player.InGhostMode());
                    break;

                case Fly:
                    // Flight has no public setter — use the native debug-fly toggle.
                    player.ToggleDebugFly();
                    break;

                case NoCost:
                    player.SetNoPlacementCost(!player.PlacementCostDisabled);
                    Toast(player, "No build cost: " + player.PlacementCostDisabled);
                    break;

                // Heals by the full maximum of each pool, which fills health, stamina and eitr
                // whatever their current values.
                case Heal:
                    player.Heal(player.GetMaxHealth());
                    player.AddStamina(player.GetMaxStamina());
                    player.AddEitr(player.GetMaxEitr());
                    Toast(player, "Healed");
                    break;

                case Die:
                    // Lethal self-inflicted damage through Character.Damage(HitData).
                    player.Damage(new HitData
                    {
                        m_damage = { m_damage = 99999f },
                        m_hitType = HitData.HitType.Self
                    });
                    break;

                case Puke:
                    player.ClearFood();
                    Toast(player, "Stomach cleared");
                    break;

                // Only items the inventory reports as worn are repaired; the toast reports how
                // many.
                case RepairAll:
                    RepairWorn(player);
                    break;

                case CleanInventory:
                    player.DropInvalidItems();
                    Toast(player, "Dropped items on invalid slots");
                    break;

                case ExploreMap:
                    // When no minimap exists the action is skipped and no message is shown.
                    if(Minimap.instance != null)
                    {
                        Minimap.instance.ExploreAll();
                        Toast(player, "Map explored");
                    }
                    break;

                case ResetMap:
                    if(Minimap.instance != null)
                    {
                        Minimap.instance.Reset();
                        Toast(player, "Map exploration reset");
                    }
                    break;

                case RaiseSkill:
                    RaiseSkillAction(player, str, f);
                    break;

                case ResetSkill:
                    player.GetSkills()?.CheatResetSkill(str);
                    break;

                // The three sweeps differ only in the tame filter passed to Sweep; the toast
                // reports the count Sweep returns.
                case KillAll:
                    Toast(player, string.Format("Removed {0} creatures", Sweep(player.transform.position, f, includeTamed: true, onlyTamed: false)));
                    break;

                case KillEnemies:
                    Toast(player, string.Format("Removed {0} creatures", Sweep(player.transform.position, f, includeTamed: false, onlyTamed: false)));
                    break;

                case KillTame:
                    Toast(player, string.Format("Removed {0} tame creatures", Sweep(player.transform.position, f, includeTamed: true, onlyTamed: true)));
                    break;

                case Tame:
                    Tameable.TameAllInArea(player.transform.position, f);
                    Toast(player, "Tamed nearby creatures");
                    break;

                case Aggravate:
                    BaseAI.AggravateAllInArea(player.transform.position, f, BaseAI.AggravatedReason.Damage);
                    Toast(player, "Aggravated nearby creatures");
                    break;
            }
        }

        private static void RaiseSkillAction(Player player, string name, float amount)
        {
            Skills skills = player.GetSkills();
            if(skills == null) return;

            // "All" raises every real skill type; otherwise the named skill.
            Skills.SkillType type;
            // "All" is matched case-insensitively, so "all" and "ALL" also take this bulk branch.
            if(string.Equals(name, "All", StringComparison.OrdinalIgnoreCase))
            {
                foreach(Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
                {
                    // None and All are not real skills and are skipped so Raise is only given
                    // concrete skill types.
                    if(t == Skills.SkillType.None || t == Skills.SkillType.All) continue;
                    Raise(skills, t, amount);
                }
                Toast(player, string.Format("All skills increased by {0}", amount));
                return;
            }

            // Parsing ignores case, matching IsValidSkill on the server; an unparsable name or
            // None is dropped without a message.
            if(!Enum.TryParse(name, true, out type) || type == Skills.SkillType.None) return;
            Raise(skills, type, amount);
            // The toast shows the new level truncated to an integer, so 15.7 appears as 15.
            Toast(player, string.Format("Skill increased {0}: {1}", name, (int)skills.GetSkillLevel(type)));
        }

        /// <summary>
        /// Changes the level of a single skill by the given amount, clamped 0..100.
        /// </summary>
        private static void Raise(Skills skills, Skills.SkillType type, float amount)
        {
            // Touch the level first so GetSkillList lazily materialises it.
            skills.GetSkillLevel(type);
            // Only the first entry whose skill type matches is changed; if none matches, the level
            // stays as it was.
            foreach(Skills.Skill skill in skills.GetSkillList())
            {
                if(skill?.m_info != null && skill.m_info.m_skill == type)
                {
                    // A level of 95 raised by 10 ends at 100, and a level of 3 lowered by 10 ends
                    // at 0.
                    skill.m_level = Mathf.Clamp(skill.m_level + amount, 0f, 100f);
                    return;
                }
            }
        }

        /// <summary>Restores full durability on the items the inventory reports as worn.</summary>
        private static void RepairWorn(Player player)
        {
            // GetWornItems fills this list, so it must be allocated first.
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            player.GetInventory().GetWornItems(worn);
            foreach(ItemDrop.ItemData item in worn)
                item.m_durability = item.GetMaxDurability();
            Toast(player, string.Format("Repaired {0} items", worn.Count));
        }

        private static int Sweep(Vector3 center, float radius, bool includeTamed, bool onlyTamed)
        {
            int n = 0;
            // Iterates a copy, so changes to the shared character list during the loop cannot
            // disturb the iteration.
            List<Character> chars = new List<Character>(Character.GetAllCharacters());
            foreach(Character c in chars)
            {
                if(c == null || c.IsPlayer()) continue;
                if(c.GetComponent<Piece>() != null) continue;            // never touch base pieces

                // With onlyTamed set only tamed creatures pass; otherwise tamed ones pass only
                // when includeTamed is set, so killall takes all, killenemies only untamed and
                // killtame only tamed.
                bool tameHit = c.IsTamed();
                if(onlyTamed && !tameHit) continue;
                if(!onlyTamed && tameHit && !includeTamed) continue;

                // Uses full 3D distance and keeps creatures exactly on the edge: with radius 20, a
                // creature offset by (12, 0, 16) is 20 away and is hit.
                if(Vector3.Distance(center, c.transform.position) > radius) continue;

                // A single hit of this size is counted as a removal; the count does not check that
                // the creature actually died.
                c.Damage(new HitData(1e10f));
                n++;
            }
            return n;
        }

        /// <summary>Case-insensitive exact-name match against the real Skills.SkillType set.</summary>
        private static bool IsValidSkill(string name)
        {
            // The bulk name is accepted here so Validate lets it through to RaiseSkillAction.
            if(string.Equals(name, "All", StringComparison.OrdinalIgnoreCase)) return true; // bulk raise
            foreach(string n in Enum.GetNames(typeof(Skills.SkillType)))
            {
                // None is excluded, so a request naming it fails validation with an unknown-skill
                // error.
                if(n != "None" && string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void Toast(Player player, string message)
        {
            player.Message(MessageHud.MessageType.TopLeft, message);
        }
    }

    /// <summary>
    /// Harmony prefix on Character.RaiseSkill: the call goes through unless the
    /// character is tamed and carries no Tameable component.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RaiseSkill")]
    internal static class RaiseSkillPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original method, which happens only for a tamed
        /// character with no Tameable component; null, untamed and normally tamed characters go
        /// through.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return __instance == null || !__instance.IsTamed() || __instance.GetComponent<Tameable>() != null;
        }
    }
}
