// Stand-in for BepInEx 5's chainloader (BepInEx.Bootstrap), written for HeimToolz's start and tests. Not BepInEx's code:
// it loads the plug-in assemblies of BepInEx/plugins, fills PluginInfos and adds each plug-in to one manager object.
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
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the BepInEx folders under gameRoot, starts the disk log and forwards Unity's log to it.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetPaths(gameRoot);
            Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            ManualLogSource unityLog = Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (text, stackTrace, type) =>
                unityLog.Log(type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error, text);
        }

        /// <summary>Loads every plug-in in BepInEx/plugins, in the order BepInEx would add them.</summary>
        public static void Start()
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = LoadAssembly(file); }
                catch (Exception ex) { Log.LogWarning("Skipping " + file + ": " + ex.Message); continue; }
                foreach (Type type in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin metadata = BepInPlugin.FromType(type);
                    if (metadata == null) continue;
                    var info = new PluginInfo { Metadata = metadata, Location = file, TypeName = type.FullName };
                    PluginInfos[metadata.GUID] = info;
                    Log.LogInfo("Loading [" + info + "]");
                    try
                    {
                        // Instance is set only after AddComponent (and so Awake) returns, as BepInEx does.
                        var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                        info.Instance = plugin;
                        Plugins.Add(plugin);
                    }
                    catch (Exception ex)
                    {
                        PluginInfos.Remove(metadata.GUID);
                        Log.LogError("Error loading [" + info + "]: " + (ex.InnerException ?? ex));
                    }
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>An assembly already loaded under the same name is reused, so one type identity exists.</summary>
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }
    }
}
