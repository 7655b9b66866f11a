using System;
using System.Reflection;
using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    /// Turns the real minimap into a point-picker: while armed, the window closes and the map
    /// opens in large mode; a left-click on it hands the world point to a callback and puts
    /// everything back. Distinguishes a click from a map drag by the press and release landing
    /// on roughly the same spot within a short time window.
    /// </summary>
    internal static class MapPicker
    {
        /// <summary>
        /// A press shorter than 0.3 s that moves less than 10 px counts as a pick; anything else is
        /// treated as a map drag.
        /// </summary>
        private const float ClickMaxDuration = 0.3f;
        private const float ClickMaxDrift = 10f;

        /// <summary>Picks farther than this from the world origin on either axis are ignored.</summary>
        private const float WorldBound = 20000f;

        /// <summary>
        /// Looked up by name through reflection; if the game renames or removes the method, this is
        /// null and Arm refuses to start.
        /// </summary>
        private static readonly MethodInfo ScreenToWorldPoint = typeof(Minimap).GetMethod(
            "ScreenToWorldPoint", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Action<Vector3> _onPicked;
        private static Vector2? _downPos;
        private static float _downTime;

        public static bool IsArmed => _onPicked != null;

        public static void Arm(Action<Vector3> onPicked)
        {
            var player = Player.m_localPlayer;
            if (ScreenToWorldPoint == null)
            {
                player?.Message(MessageHud.MessageType.TopLeft, "Map picker unavailable (game update?)");
                return;
            }
            if (Minimap.instance == null)
            {
                player?.Message(MessageHud.MessageType.TopLeft, "Map isn't ready yet");
                return;
            }
            if (Game.m_noMap)
            {
                player?.Message(MessageHud.MessageType.TopLeft, "Map is disabled on this world");
                return;
            }

            _onPicked = onPicked;
            _downPos = null;
            // The window is closed so that input blocking turns off and the map can receive the
            // clicks.
            AdminWindow.IsOpen = false;
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }

        public static void Tick()
        {
            if (!IsArmed)
            {
                return;
            }
            var map = Minimap.instance;
            // If the map is closed or leaves large mode, the pick is cancelled and the window
            // comes back.
            if (map == null || map.m_mode != Minimap.MapMode.Large)
            {
                Stop(reopenWindow: true);
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                _downPos = Input.mousePosition;
                _downTime = Time.time;
            }
            else if (Input.GetMouseButtonUp(0) && _downPos.HasValue)
            {
                Vector2 upPos = Input.mousePosition;
                bool isClick = Time.time - _downTime < ClickMaxDuration &&
                    Vector2.Distance(_downPos.Value, upPos) < ClickMaxDrift;
                _downPos = null;
                if (isClick)
                {
                    TryPick(map, upPos);
                }
            }
        }

        private static void TryPick(Minimap map, Vector2 screenPos)
        {
            Vector3 world;
            try
            {
                world = (Vector3)ScreenToWorldPoint.Invoke(map, new object[] { (Vector3)screenPos });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Admin Forge: map picker's ScreenToWorldPoint call failed: {e.Message}");
                Stop(reopenWindow: true);
                return;
            }
            if (Mathf.Abs(world.x) > WorldBound || Mathf.Abs(world.z) > WorldBound)
            {
                return; // outside the world - ignore the click.
            }
            // The map gives no height, so the ground height is sampled; it falls back to 0 when no
            // world generator exists.
            world.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(world.x, world.z) : 0f;
            // The callback is copied before Stop clears it, so it can still run after the picker
            // state is reset.
            var cb = _onPicked;
            Stop(reopenWindow: true);
            cb?.Invoke(world);
        }

        private static void Stop(bool reopenWindow)
        {
            _onPicked = null;
            _downPos = null;
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }
            if (reopenWindow)
            {
                AdminWindow.IsOpen = true;
            }
        }
    }
}
