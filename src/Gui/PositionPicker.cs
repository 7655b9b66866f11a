using UnityEngine;
using ValheimAdminForge.Net;

namespace ValheimAdminForge.Gui
{
    /// <summary>
    ///     Shared destination control: a Me / Target / Coords toggle, with the target picker in
    ///     Target mode and X/Z/Y fields (which the map picker can fill) in Coords mode.
    /// </summary>
    internal sealed class PositionPicker
    {
        private static readonly string[] Labels = { "Me", "Target", "Coords" };

        private AnchorMode _mode;
        private string _x = "0";
        private string _y = "0";
        private string _z = "0";

        /// <summary>Wire byte for the current mode.</summary>
        public byte ModeByte => (byte)_mode;

        /// <summary>Anchor object for Target mode (ZDOID.None in the other modes).</summary>
        public ZDOID Anchor => _mode == AnchorMode.Target ? TargetSelector.Current : ZDOID.None;

        /// <summary>Coords-mode destination (zeroes until filled by hand or via Map).</summary>
        public Vector3 Coords
        {
            get
            {
                // Each failed parse yields 0 for that axis.
                float.TryParse(_x, out var x);
                float.TryParse(_y, out var y);
                float.TryParse(_z, out var z);
                return new Vector3(x, y, z);
            }
        }

        public void Draw()
        {
            // The mode is captured before the toolbar so this frame's field set matches the Layout
            // pass; a new choice takes effect next frame.
            var mode = _mode;
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("Where", "'At me' / 'At target' resolve the player's real position on the server."), GUILayout.Width(46));
            // The index must stay 0 to 2 to fit Labels, and casting it back assumes AnchorMode
            // numbers line up with those positions.
            var idx = GUILayout.Toolbar((byte)mode, Labels, GUILayout.Width(180));
            if (mode == AnchorMode.Coords)
            {
                _x = GUILayout.TextField(_x, GUILayout.Width(52), GUILayout.Height(22));
                _y = GUILayout.TextField(_y, GUILayout.Width(52), GUILayout.Height(22));
                _z = GUILayout.TextField(_z, GUILayout.Width(52), GUILayout.Height(22));
                if (GUILayout.Button(
                        new GUIContent("Map", "Pick X/Z/Y by clicking the map. Closes this window while you click; it reopens once you pick a spot (or cancel with Esc)."),
                        GUILayout.Width(40), GUILayout.Height(22)))
                    MapPicker.Arm(pos =>
                    {
                        _x = pos.x.ToString("0.#");
                        _y = pos.y.ToString("0.#");
                        _z = pos.z.ToString("0.#");
                    });
            }
            else if (mode == AnchorMode.Target)
            {
                TargetSelector.Draw();
            }

            GUILayout.EndHorizontal();
            // Applied after EndHorizontal so Layout and Repaint draw the same controls within a
            // frame.
            _mode = (AnchorMode)idx;
        }
    }
}
