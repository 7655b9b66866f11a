// Replacement for the BepInEx 5 mod loader: finds the plug-in DLLs in BepInEx/plugins and starts each plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static PluginInfo s_loading;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The GameObject every plug-in is added to.
        public static GameObject ManagerObject { get; private set; }

        // Sets the game root, forgets loaded plug-ins and starts a new LogOutput.log.
        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            PluginInfos.Clear();
            Logger.StartNewFile();
        }

        // Loads every *.dll under BepInEx/plugins and adds each [BepInPlugin] type to the manager
        // object, so its Awake runs; a plug-in that throws in Awake is logged and dropped.
        public static void Start()
        {
            ManualLogSource log = Logger.Loader;
            string[] files = Directory.Exists(Paths.PluginPath)
                ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                : new string[0];
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                Assembly assembly;
                try
                {
                    assembly = LoadAssembly(file);
                }
                catch (Exception e) when (e is BadImageFormatException || e is IOException)
                {
                    log.LogWarning("Skipping " + Path.GetFileName(file) + ": " + e.Message);
                    continue;
                }
                foreach (Type type in LoadableTypes(assembly))
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (type.IsAbstract || metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    Load(type, metadata, file, log);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // The PluginInfo the plug-in being added takes up in its constructor.
        internal static PluginInfo TakeLoading(BepInPlugin metadata)
        {
            PluginInfo info = s_loading;
            if (info == null || info.Metadata.GUID != metadata.GUID)
            {
                return null;
            }
            s_loading = null;
            return info;
        }

        private static void Load(Type type, BepInPlugin metadata, string file, ManualLogSource log)
        {
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                log.LogWarning("Skipping [" + metadata.Name + "]: a plug-in with GUID " + metadata.GUID + " is already loaded");
                return;
            }
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
            }
            var info = new PluginInfo { Metadata = metadata, Location = file };
            PluginInfos[metadata.GUID] = info;
            s_loading = info;
            try
            {
                ManagerObject.AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                log.LogError("Error loading [" + metadata.Name + "]: " + e);
                if (info.Instance != null)
                {
                    UnityEngine.Object.Destroy(info.Instance);
                }
            }
            finally
            {
                s_loading = null;
            }
        }

        // An assembly of that name already in the process (loaded or referenced by the host) is reused.
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(new AssemblyName(name));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(file);
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
