/*
 * Declares the plugin's settings as static config entries and binds them all in Init, which must
 * run before any entry is read because every field is null until then. Settings fall into three
 * sections: General for the client window, Window for its appearance, and Server for limits a
 * server applies to requests. Plugin.Awake calls Init before setting up the GUI and networking,
 * and Plugin.Update reads ToggleKey every frame.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAdminForge
{
    /// <summary>Plugin configuration — written to BepInEx/config/&lt;guid&gt;.cfg on first run.</summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Only checked while the map picker is not armed, so the key does nothing during a map
        /// pick.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        /// <summary>
        /// Client-side bound for the quantity field, 1 to 9999; separate from ServerMaxQuantity,
        /// which has its own range up to 100000.
        /// </summary>
        public static ConfigEntry<int> MaxQuantity;
        public static ConfigEntry<bool> AllowNonAdminWindow;

        // GUI language — see Loc. Window appearance: size, opacity, colors.
        public static ConfigEntry<string> Language;
        /// <summary>
        /// The minimums of 560 width and 680 height come from the layout limits named in the
        /// descriptions below.
        /// </summary>
        public static ConfigEntry<int> WindowWidth;
        public static ConfigEntry<int> WindowHeight;
        /// <summary>
        /// Limited to 0.2 through 1, so the background can't be made fully transparent.
        /// </summary>
        public static ConfigEntry<float> WindowOpacity;
        /// <summary>
        /// Both colors are stored as raw hex strings; nothing in Init checks that they parse.
        /// </summary>
        public static ConfigEntry<string> WindowTextColor;
        public static ConfigEntry<string> WindowDimTextColor;

        // Server-side validation limits. The server never trusts a client's own copy of these.
        public static ConfigEntry<int> ServerMaxQuantity;
        /// <summary>
        /// Off by default, per its description, because content registered only on clients would
        /// otherwise be refused.
        /// </summary>
        public static ConfigEntry<bool> ServerStrictItemCheck;

        // Radius / creature caps — server never trusts a client's own value, same as ServerMaxQuantity.
        public static ConfigEntry<float> ServerMaxActionRadius;
        /// <summary>
        /// Range 1 to 200 creatures per spawn request.
        /// </summary>
        public static ConfigEntry<int> ServerMaxCreatureSpawn;
        /// <summary>
        /// Boss spawning is disabled unless this is turned on.
        /// </summary>
        public static ConfigEntry<bool> ServerAllowBossSpawn;
        /// <summary>
        /// Same 5 to 500 metre range as ServerMaxActionRadius, but a separate cap for the despawn
        /// sweep.
        /// </summary>
        public static ConfigEntry<float> ServerMaxDespawnRadius;

        // Player tags — a UI-only label the server stores in ValheimAdminForge.tags.json
        // next to this config and broadcasts. Nothing here is authorization-relevant.
        public static ConfigEntry<bool> ServerPlayerTags;

        // Spread — how far (meters) admins land from each other when they
        // teleport to the same target.
        public static ConfigEntry<float> ServerTeleportSpread;

        // Audit log — every authorised/denied server-side action, to its own file.
        public static ConfigEntry<bool> ServerAuditLog;

        /// <summary>
        /// Each Bind call reads the stored value if the key exists, otherwise writes the default,
        /// so editing a default here doesn't change existing config files.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // Defaults to the Insert key with no modifiers.
            ToggleKey = cfg.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.Insert),
                "Opens/closes the Admin Forge window.");
            MaxQuantity = cfg.Bind("General", "MaxQuantity", 100,
                new ConfigDescription("Upper bound for the quantity field.", new AcceptableValueRange<int>(1, 9999)));
            AllowNonAdminWindow = cfg.Bind("General", "AllowNonAdminWindow", false,
                "Let non-admins open the window anyway (every action is still refused by the server).");
            // Loc compares this against "Auto" ignoring case; any other value is trimmed and
            // lowercased before it is used as a file name.
            Language = cfg.Bind("General", "Language", "Auto",
                "GUI language. 'Auto' follows Valheim's own language setting. Any other value is " +
                "looked up as BepInEx/config/ValheimAdminForge_Localization/<value>.txt (lowercased); " +
                "a missing file or a missing key in it falls back to English. No GUI text has been " +
                "converted to use this yet (see plan-parity.md phase 5).");

            WindowWidth = cfg.Bind("Window", "Width", 640,
                new ConfigDescription("Admin Forge window width in pixels. Below ~560 the wider tabs " +
                    "(Creatures, World) clip.", new AcceptableValueRange<int>(560, 3000)));
            WindowHeight = cfg.Bind("Window", "Height", 720,
                new ConfigDescription("Admin Forge window height in pixels. Below 680 the Players tab (its " +
                    "Moderation block especially) overflows the window.",
                    new AcceptableValueRange<int>(680, 2000)));
            WindowOpacity = cfg.Bind("Window", "Opacity", 0.8f,
                new ConfigDescription("Window background opacity (1 = solid). Very low values make the " +
                    "(also configurable) text hard to read against whatever's behind the window.",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            WindowTextColor = cfg.Bind("Window", "TextColor", "#000000",
                "Primary text color as a hex string, e.g. #000000. Falls back to the default if unparsable.");
            WindowDimTextColor = cfg.Bind("Window", "DimTextColor", "#000000",
                "Secondary/dim text color (prefab names, hints, detail text) as a hex string. " +
                "Falls back to the default if unparsable.");

            // A request above this cap is limited by the server, whatever the client's MaxQuantity
            // allows.
            ServerMaxQuantity = cfg.Bind("Server", "MaxQuantity", 1000,
                new ConfigDescription("Hard cap the server enforces on a single give request, regardless " +
                    "of what a client asks for.", new AcceptableValueRange<int>(1, 100000)));
            ServerStrictItemCheck = cfg.Bind("Server", "StrictItemCheck", false,
                "If true, reject any item OR status effect the server's own ObjectDB doesn't know. Off " +
                "by default because many content mods (e.g. ValheimArmory) register content only " +
                "client-side; the requesting admin's client still resolves and applies it.");

            // Range 5 to 500 metres, default 100.
            ServerMaxActionRadius = cfg.Bind("Server", "MaxActionRadius", 100f,
                new ConfigDescription("Hard cap (metres) the server enforces on radius actions — the " +
                    "kill / tame / aggravate sweeps in the Players tab.", new AcceptableValueRange<float>(5f, 500f)));
            // Default of 20 creatures per request.
            ServerMaxCreatureSpawn = cfg.Bind("Server", "MaxCreatureSpawn", 20,
                new ConfigDescription("Hard cap on how many creatures one spawn request may create, " +
                    "regardless of what a client asks for. Guards against lag / crashes.",
                    new AcceptableValueRange<int>(1, 200)));
            ServerAllowBossSpawn = cfg.Bind("Server", "AllowBossSpawn", false,
                "Allow spawning creatures flagged as bosses. Off by default — a stray Moder on a base ruins a server.");
            ServerMaxDespawnRadius = cfg.Bind("Server", "MaxDespawnRadius", 100f,
                new ConfigDescription("Hard cap (metres) the server enforces on the Creatures-tab despawn / cleanup sweep.",
                    new AcceptableValueRange<float>(5f, 500f)));

            // On by default; turning it off means no tags file is written.
            ServerPlayerTags = cfg.Bind("Server", "PlayerTags", true,
                "Enable per-player name tags. When on, the server reads / writes " +
                "ValheimAdminForge.tags.json next to this file and broadcasts the tag table. " +
                "Turn off to skip that entirely (no file is written).");

            // A value of 0 turns the offset off, so admins land exactly on the target.
            ServerTeleportSpread = cfg.Bind("Server", "TeleportSpread", 2f,
                new ConfigDescription("Radius (metres) admins land away from each other when teleporting to the " +
                    "same player, so they don't stack on top of them. 0 disables the offset.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // Per its description, only a dedicated server writes this log, whatever this setting
            // says.
            ServerAuditLog = cfg.Bind("Server", "AuditLog", true,
                "Log every authorised/denied admin action to ValheimAdminForge.audit.log next to this " +
                "config file. Dedicated server only — singleplayer and listen-host write nothing regardless of this setting.");
        }
    }
}
