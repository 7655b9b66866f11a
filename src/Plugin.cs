using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimAdminForge
{
    /// <summary>
    /// Entry point: loads the configuration, sets up the GUI and networking, applies the
    /// Harmony patches and drives the admin window each frame.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lansafen.valheimadminforge";
        public const string PluginName = "ValheimAdminForge";
        public const string PluginVersion = "0.5.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo($"Loading {PluginName} v{PluginVersion}...");

            PluginConfig.Init(Config);
            Gui.GuiStyles.Init();
            Gui.AdminWindow.Init();
            Net.AdminRpc.Init();

            _harmony = new Harmony(PluginGuid);
            PatchAllTolerant();

            // Runs after the patches are applied, so it sees them in place.
            Diagnostics.BindProbe.Run();

            Log.LogInfo($"{PluginName} loaded!");
        }

        private void Update()
        {
            Net.AdminRpc.Tick();
            Gui.MapPicker.Tick();
            // While the map picker is armed the toggle key is ignored, so that keypress can't also
            // open or close the window.
            if (!Gui.MapPicker.IsArmed)
            {
                if (PluginConfig.ToggleKey.Value.IsDown())
                {
                    Gui.AdminWindow.Toggle();
                }
            }
            // Escape and a missing local player both close the window, for example after leaving a
            // world.
            if (Gui.AdminWindow.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Gui.AdminWindow.IsOpen = false;
            }
            if (Gui.AdminWindow.IsOpen && Player.m_localPlayer == null)
            {
                Gui.AdminWindow.IsOpen = false;
            }
        }

        private void OnGUI()
        {
            Gui.AdminWindow.Draw();
        }

        // Patches each [HarmonyPatch] class on its own, so a class whose target fails to
        // resolve is logged and skipped while the rest are still applied.
        private void PatchAllTolerant()
        {
            System.Type[] types;
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            // Types that fail to load come back null; the rest are still patched, and BindProbe
            // lists the failures.
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var type in types)
            {
                if (type == null) continue;
                // Classes without a HarmonyPatch attribute are skipped; the inherit flag also
                // counts attributes from base classes.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0) continue;

                try
                {
                    // Patching class by class keeps one failure from stopping the whole pass,
                    // unlike patching the assembly at once.
                    new PatchClassProcessor(_harmony, type).Patch();
                }
                catch (System.Exception e)
                {
                    Log.LogWarning($"skipped patch {type.Name}: {e.Message}");
                }
            }
        }

        private void OnDestroy()
        {
            // Flushed before unpatching so pending audit entries are written on shutdown.
            Net.AuditLog.Flush();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
