using UnityEngine;

namespace ValheimAdminForge.Gui
{
    // One shared sprite-to-GUI drawer.
    // The layout rect is reserved on every pass; the sprite itself is drawn only on Repaint.
    internal static class IconDrawer
    {
        public static void Draw(Sprite sprite, float size)
        {
            // The rect is reserved even for a null sprite, so rows with and without icons keep the
            // same layout.
            var r = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            if (Event.current.type != EventType.Repaint || sprite == null || sprite.texture == null) return;
            var tex = sprite.texture;
            var tc = sprite.textureRect;
            // Converts the sprite's pixel rect into 0..1 UVs for an atlas. Example: a 64x64 sprite
            // at x=128 in a 256-wide texture gives u=0.5 and width 0.25.
            var texCoords = new Rect(tc.x / tex.width, tc.y / tex.height, tc.width / tex.width, tc.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, texCoords);
        }
    }
}
