using System;
using UnityEngine;

namespace ValheimAdminForge.Net
{
    /// <summary>
    /// Sanity checks for values read from incoming command packages.
    /// </summary>
    internal static class CmdValidate
    {
        /// <summary>
        /// A value from a network package can be NaN or infinite; both fail this check.
        /// </summary>
        public static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>
        /// Example: Sane(NaN, 1f) gives 1; Sane(2.5f, 1f) gives 2.5.
        /// </summary>
        public static float Sane(float f, float fallback) => Finite(f) ? f : fallback;

        /// <summary>
        /// Maximum absolute x/z coordinate accepted as a world position.
        /// </summary>
        private const float MaxHorizontal = 20000f;

        /// <summary>
        /// Bounds are inclusive: |x| and |z| up to 20000, y from -1000 to 10000, and every
        /// component finite.
        /// </summary>
        public static bool InWorldBounds(Vector3 p)
            => Finite(p.x) && Finite(p.y) && Finite(p.z)
            && Mathf.Abs(p.x) <= MaxHorizontal
            && Mathf.Abs(p.z) <= MaxHorizontal
            && p.y >= -1000f && p.y <= 10000f;

        /// <summary>
        /// A non-empty string of at most maxLen characters without whitespace or control characters.
        /// </summary>
        public static bool IsIdentifier(string s, int maxLen = 64)
        {
            // Null and empty are rejected; the length limit is in UTF-16 code units.
            if (string.IsNullOrEmpty(s) || s.Length > maxLen)
            {
                return false;
            }

            foreach (var c in s)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
