/*
 * Draws the players tab once per immediate-mode GUI pass: the online roster, a coordinate teleport
 * row, admin actions on the selected target, and ban/unban by id. Each button ends in one
 * AdminRpc.Send call, with the command name "teleport", "player_action" or "moderation" and
 * arguments built by the matching command class. Text fields live in static strings so typed input
 * survives between frames, and every target-based action reads the shared TargetSelector.Current.
 * Kick, Ban, Ban ID and Unban ID share a single armed id and expiry through Confirm, so only one
 * of them can wait for its second click at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimAdminForge.Catalog;
using ValheimAdminForge.Commands;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    ///     The online roster with per-player Go to / Bring and Kick / Ban buttons, a coordinate
    ///     teleport row for the selected target, admin actions on that target, and a moderation
    ///     section that bans or unbans by SteamID64.
    /// </summary>
    internal static class PlayersTab
    {
        private static Vector2 _scroll;
        /// <summary>
        /// Coordinates stay as raw text so partial input such as "-" survives typing; they are
        /// parsed only when Go is pressed.
        /// </summary>
        private static string _x = "0";
        private static string _y = "0";
        private static string _z = "0";
        /// <summary>
        /// Passed as the last argument of every teleport sent through Send, so it covers the row
        /// buttons and the coordinate Go alike.
        /// </summary>
        private static bool _instant = true;
        /// <summary>
        /// Parsed only in ActRadius, where unparseable or non-positive text falls back to 20.
        /// </summary>
        private static string _radiusText = "20";
        /// <summary>
        /// Parsed in ActSkill; text that fails to parse is sent as 0.
        /// </summary>
        private static string _skillAmountText = "10";
        // Moderation section: ban/kick buttons on each roster row act on the row's own character
        // id; this separate field covers players who aren't online with an id to reference — a
        // pasted SteamID64.
        private static string _banIdText = "";
        private static string _banReasonText = "";

        // index into _skills, the skill names without "None"
        private static int _skillIdx;
        /// <summary>
        /// Stays null until EnsureSkills first runs from DrawActionsSection.
        /// </summary>
        private static string[] _skills;

        // two-click confirm state (kick, ban, ban id, unban id): first click arms this (id + expiry),
        // a second click on the same button within 3s performs the action.
        private static string _armed;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the window is measured in real seconds.
        /// </summary>
        private static float _armedUntil;

        public static void Draw()
        {
            // Read once, so the count label and the drawn rows come from the same list.
            var players = PlayerRoster.Players;

            GUILayout.BeginHorizontal();
            GUILayout.Label($"{players.Count} player(s) online");
            GUILayout.FlexibleSpace();
            _instant = GUILayout.Toggle(_instant, " Instant (no loading screen)");
            GUILayout.EndHorizontal();

            // For example, with a window height of 900 and no probe failures, ListHeight(570)
            // gives max(110, 900 - 570) = 330 pixels of roster.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(TabLayout.ListHeight(TabLayout.PlayersReserve)));
            foreach (var p in players)
                DrawRow(p);
            GUILayout.EndScrollView();

            DrawCoordsRow();
            DrawActionsSection();
            DrawModerationSection();
        }

        private static void DrawRow(PlayerRef p)
        {
            GUILayout.BeginHorizontal("box");
            var pos = p.PositionKnown
                ? $"({p.Position.x:0}, {p.Position.y:0}, {p.Position.z:0})"
                : "(position hidden on map)";
            // A player with no tag gets an empty prefix; a tagged one gets a rich-text coloured
            // "[text]" before the name.
            var tag = Net.PlayerTags.For(p.CharacterId);
            var tagPrefix = tag != null ? $"<color={tag.Color}>[{tag.Text}]</color> " : "";
            // The name doubles as the one-click way to fill in this player's id for the Ban/Unban
            // SteamID fields below — that's the whole point of this being a shortcut.
            if (GUILayout.Button(
                    new GUIContent(tagPrefix + (p.IsSelf ? "<b>" + p.Name + "</b> (you)" : p.Name) +
                                   $"   <color={GuiStyles.DimColor}>{pos}</color>",
                        p.PlatformId.Length > 0
                            ? "Click to copy this player's id into the Moderation field below."
                            : "This player's id isn't known to your client — use the Ban button on this row instead."),
                    GuiStyles.RowLabel, GUILayout.MinWidth(150)) && p.PlatformId.Length > 0)
            {
                // Reached only when the click lands and the id is non-empty, so a row without a
                // known id ignores clicks on its name.
                _banIdText = p.PlatformId;
            }

            GUILayout.FlexibleSpace();

            // The local player's own row has no teleport or moderation buttons.
            if (!p.IsSelf)
            {
                if (GUILayout.Button(
                        new GUIContent("Go to", "Teleport yourself to this player."),
                        GUILayout.Width(58), GUILayout.Height(24)))
                    Send(ZDOID.None, TeleportCommand.ModePlayer, Vector3.zero, p.CharacterId);
                if (GUILayout.Button(
                        new GUIContent("Bring", "Teleport this player to you."),
                        GUILayout.Width(58), GUILayout.Height(24)))
                    Send(p.CharacterId, TeleportCommand.ModePlayer, Vector3.zero, ZDOID.None);
                // Prefixing the character id with the action name gives each row's Kick and Ban
                // their own confirm id, so arming one never shows "Sure?" on another row or
                // button.
                var rowConfirmId = p.CharacterId.ToString();
                if (Confirm("kick:" + rowConfirmId, "Kick", "Disconnect this player. Two clicks to confirm."))
                    SendModeration("kick", p.CharacterId, string.Empty, string.Empty);
                if (Confirm("ban:" + rowConfirmId, "Ban", "Ban and disconnect this player. Two clicks to confirm."))
                    SendModeration("ban", p.CharacterId, string.Empty, string.Empty);
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>Target picker plus X / Y / Z fields (filled by hand or from the map); Go teleports the selected
        /// target to those coordinates.</summary>
        private static void DrawCoordsRow()
        {
            GUILayout.BeginHorizontal("box");
            TargetSelector.Draw();
            GUILayout.Label("to", GUILayout.Width(20));
            _x = GUILayout.TextField(_x, GUILayout.Width(56), GUILayout.Height(22));
            _y = GUILayout.TextField(_y, GUILayout.Width(56), GUILayout.Height(22));
            _z = GUILayout.TextField(_z, GUILayout.Width(56), GUILayout.Height(22));
            if (GUILayout.Button(
                    new GUIContent("Map", "Pick X/Z/Y by clicking the map."),
                    GUILayout.Width(40), GUILayout.Height(22)))
                MapPicker.Arm(pos =>
                {
                    _x = pos.x.ToString("0.#"); _y = pos.y.ToString("0.#"); _z = pos.z.ToString("0.#");
                });
            if (GUILayout.Button(
                    new GUIContent("Go", "Teleport the selected target to X / Y / Z."),
                    GUILayout.Width(44), GUILayout.Height(22)))
            {
                // A failed parse leaves that axis at 0, so an empty or invalid field sends 0 for
                // that coordinate.
                float.TryParse(_x, out var fx); float.TryParse(_y, out var fy); float.TryParse(_z, out var fz);
                // Current falls back to ZDOID.None if the selected player has left the roster.
                Send(TargetSelector.Current, TeleportCommand.ModeCoords, new Vector3(fx, fy, fz), ZDOID.None);
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawActionsSection()
        {
            GUILayout.Space(3);
            GUILayout.BeginVertical("box");

            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Admin actions</b>", GuiStyles.Info, GUILayout.Width(96));
            // This is a second drawing of the same shared selector, so the choice here and in the
            // coordinate row is one and the same.
            TargetSelector.Draw();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (ActBtn("God", "Invincible — takes no damage. Toggles on/off."))
                Act("god");
            if (ActBtn("Ghost", "Creatures don't notice or attack you. Toggles."))
                Act("ghost");
            if (ActBtn("Fly", "Debug flight — up/down with jump/crouch. Toggles."))
                Act("fly");
            if (ActBtn("NoCost", "Build and craft for free, no materials consumed. Toggles."))
                Act("nocost");
            if (ActBtn("Heal", "Refill health, stamina and eitr to maximum."))
                Act("heal");
            if (ActBtn("Die", "Kill the selected target instantly (blocked by god mode)."))
                Act("die");
            if (ActBtn("Puke", "Clear all active food buffs (empty the stomach)."))
                Act("puke");
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (ActBtn("Repair all", "Set every worn / equipped item to full durability."))
                Act("repairall");
            if (ActBtn("Clean inv", "Drop any items stuck on invalid inventory slots."))
                Act("inventoryclean");
            if (ActBtn("Explore map", "Reveal the entire map for the target."))
                Act("exploremap");
            if (ActBtn("Reset map", "Erase the target's map exploration."))
                Act("resetmap");
            // Runs only on this client and sends nothing to the server.
            if (ActBtn("Freefly (local)", "Detach your camera for screenshots. Your client only — ignores the target."))
                ToggleFreefly();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Radius", "Metres around the target for the sweep buttons. Server caps this at Server/MaxActionRadius."), GUILayout.Width(46));
            _radiusText = GUILayout.TextField(_radiusText, GUILayout.Width(46), GUILayout.Height(22));
            if (ActBtn("Kill all", "Lethal hit to every creature in range, tamed included. No loot (same as console killall)."))
                ActRadius("killall");
            if (ActBtn("Kill enemies", "Lethal hit to wild / hostile creatures in range. Tamed are spared."))
                ActRadius("killenemies");
            if (ActBtn("Kill tame", "Lethal hit to tamed creatures in range only."))
                ActRadius("killtame");
            if (ActBtn("Tame", "Instantly tame every tameable creature in range."))
                ActRadius("tame");
            if (ActBtn("Aggravate", "Turn neutral creatures in range hostile."))
                ActRadius("aggravate");
            GUILayout.EndHorizontal();

            // Must run before _skills is indexed on the button just below.
            EnsureSkills();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Skill", GUILayout.Width(46));
            if (GUILayout.Button(new GUIContent(_skills[_skillIdx], "Cycle the skill for Raise / Reset. 'All' affects every skill."),
                    GUILayout.Width(120), GUILayout.Height(22)))
                _skillIdx = (_skillIdx + 1) % _skills.Length;
            GUILayout.Label(new GUIContent("Amt", "Skill levels to add on Raise (-100 to 100; level is capped at 100)."), GUILayout.Width(30));
            _skillAmountText = GUILayout.TextField(_skillAmountText, GUILayout.Width(46), GUILayout.Height(22));
            if (ActBtn("Raise", "Add the amount to the selected skill."))
                ActSkill("raiseskill");
            if (ActBtn("Reset", "Set the selected skill back to level 0."))
                ActSkill("resetskill");
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        private static void DrawModerationSection()
        {
            GUILayout.Space(3);
            GUILayout.BeginVertical("box");
            GUILayout.Label("<b>Moderation</b>", GuiStyles.Info);

            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("SteamID64", "17-digit id. Works even if this player isn't online."), GUILayout.Width(70));
            _banIdText = GUILayout.TextField(_banIdText, GUILayout.Width(140), GUILayout.Height(22));
            GUILayout.Label("Reason", GUILayout.Width(50));
            _banReasonText = GUILayout.TextField(_banReasonText, GUILayout.Height(22));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // The confirm id includes the field's text, so editing the SteamID64 after the first
            // click changes the id and that button reads as unarmed again.
            if (Confirm("banid:" + _banIdText, "Ban ID",
                    "Ban this SteamID64, online or not. Two clicks to confirm.", width: 70))
                SendModeration("ban", ZDOID.None, _banIdText, _banReasonText);
            if (Confirm("unbanid:" + _banIdText, "Unban ID",
                    "Remove this SteamID64 from the ban list. Two clicks to confirm.", width: 70))
                SendModeration("unban", ZDOID.None, _banIdText, _banReasonText);
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        private static void SendModeration(string actionId, ZDOID target, string idText, string reason)
        {
            AdminRpc.Send("moderation", ModerationCommand.BuildArgs(actionId, target, idText, reason));
        }

        /// <summary>Two-step destructive-button guard — first click arms <paramref name="id"/> (a stable per-button identity,
        /// typically the action name plus its row's character id) for 3s, second click on the same button within that window
        /// actually fires.</summary>
        private static bool Confirm(string id, string label, string tooltip, float width = 50)
        {
            // An expired arm simply reads as unarmed, so no timer has to clear it.
            bool armed = _armed == id && Time.realtimeSinceStartup < _armedUntil;
            if (GUILayout.Button(new GUIContent(armed ? "Sure?" : label, tooltip), GUILayout.Width(width), GUILayout.Height(24)))
            {
                // Clearing the arm after firing means a third click starts the two-click cycle
                // again.
                if (armed) { _armed = null; return true; }
                // Arming replaces any previously armed button, since all of them share these two
                // fields.
                _armed = id;
                _armedUntil = Time.realtimeSinceStartup + 3f;
            }

            return false;
        }

        private static bool ActBtn(string label, string tip) =>
            GUILayout.Button(new GUIContent(label, tip), GUILayout.Height(22));

        /// <summary>
        /// Toggle and one-shot actions send 0 and an empty string for the unused numeric and text
        /// arguments.
        /// </summary>
        private static void Act(string id) =>
            AdminRpc.Send("player_action",
                PlayerActionCommand.BuildArgs(id, TargetSelector.Current, 0, 0f, string.Empty));

        private static void ActRadius(string id)
        {
            float.TryParse(_radiusText, out var radius);
            // For example, "35" sends 35, while "abc" (parsed as 0) or "-5" both send 20.
            AdminRpc.Send("player_action", PlayerActionCommand.BuildArgs(id, TargetSelector.Current, 0, radius <= 0f ? 20f : radius, string.Empty));
        }

        private static void ActSkill(string id)
        {
            // Raise and Reset both send the amount and the skill name currently shown on the cycle
            // button.
            float.TryParse(_skillAmountText, out var amount);
            AdminRpc.Send("player_action",
                PlayerActionCommand.BuildArgs(id, TargetSelector.Current, 0, amount, _skills[_skillIdx]));
        }

        private static void ToggleFreefly()
        {
            // Does nothing when there is no camera instance.
            if (GameCamera.instance != null)
                GameCamera.instance.ToggleFreeFly();
        }

        private static void EnsureSkills()
        {
            if (_skills != null) return;
            var list = new List<string>();
            // Keeps the order of Enum.GetNames minus "None", and _skillIdx indexes into this
            // filtered list.
            foreach (var name in Enum.GetNames(typeof(Skills.SkillType)))
                if (name != "None")
                    list.Add(name);
            _skills = list.ToArray();
        }

        private static void Send(ZDOID subject, byte mode, Vector3 coords, ZDOID anchor)
        {
            // Every teleport carries the current Instant toggle.
            AdminRpc.Send("teleport",
                TeleportCommand.BuildArgs(subject, mode, coords, anchor, _instant));
        }
    }
}
