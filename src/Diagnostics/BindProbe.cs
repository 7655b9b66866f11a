using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;

namespace ValheimAdminForge.Diagnostics
{
    /// <summary>
    /// JIT-prepares every method in our assembly so that bindings broken by a
    /// game update show up at startup as a logged list, then compares the
    /// game's network version with the one this plugin was verified against.
    /// </summary>
    internal static class BindProbe
    {
        /// <summary>Network protocol version this plugin was built and tested against.</summary>
        private const uint ExpectedNetworkVersion = 40u;

        /// <summary>
        /// Never cleared, so calling Run twice would log earlier failures again.
        /// </summary>
        public static readonly List<string> Failures = new List<string>();

        public static void Run()
        {
            var sw = Stopwatch.StartNew();
            // Preparing each method forces the JIT to resolve the game members it references. A
            // missing member throws here instead of at first use.
            Type[] types;
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                // A type whose base or layout names a removed game type doesn't load: it is a broken
                // binding too, and the types that did load are still probed.
                types = e.Types;
                foreach (Exception le in e.LoaderExceptions)
                    Failures.Add($"type load: {le?.GetType().Name}: {le?.Message}");
            }
            foreach (Type t in types)
            {
                if (t == null) continue; // failed to load, listed above
                if (t.IsGenericTypeDefinition) continue; // can't prepare the open definition
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                      BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Open generic methods have no concrete code to prepare.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    Prepare(t, m.Name, m.MethodHandle);
                }
                foreach (ConstructorInfo c in t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic |
                                                                BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    Prepare(t, ".ctor", c.MethodHandle);
                // Instance constructors only above; the type initializer is prepared once, here.
                if (t.TypeInitializer != null) Prepare(t, ".cctor", t.TypeInitializer.MethodHandle);
            }
            sw.Stop();

            if (Failures.Count == 0)
                Plugin.Log.LogInfo($"BindProbe: {sw.ElapsedMilliseconds}ms, all bindings OK");
            else
                foreach (var f in Failures) Plugin.Log.LogWarning($"BindProbe: {f}");

            // Runs even when bindings failed, so version drift is reported alongside them.
            CheckVersion();
        }

        private static void Prepare(Type t, string memberName, RuntimeMethodHandle handle)
        {
            try { RuntimeHelpers.PrepareMethod(handle); }
            catch (Exception e) { Failures.Add($"{t.Name}.{memberName}: {e.GetType().Name}"); }
        }

        /// <summary>
        /// Warns when the game's network version differs from the one this plugin was verified against.
        /// </summary>
        private static void CheckVersion()
        {
            try
            {
                // Version.c_networkVersion is a const field: read its raw constant value
                var f = typeof(Version).GetField("c_networkVersion", BindingFlags.Public | BindingFlags.Static);
                if (f == null)
                {
                    Plugin.Log.LogWarning("BindProbe: Version.c_networkVersion not found — can't check network version");
                    return;
                }
                // A direct read of a const would be baked into this assembly when it is built.
                // Reading the field's metadata gives the running game's value.
                var v = (uint)f.GetRawConstantValue();
                // Only a warning: the plugin keeps running on a different version.
                if (v != ExpectedNetworkVersion)
                    Plugin.Log.LogWarning($"BindProbe: Valheim network version {v} " +
                        $"(last verified against {ExpectedNetworkVersion}) — {Version.GetVersionString()}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"BindProbe: network version check failed: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
