/*
 * Stand-in for the plug-in loader (BepInEx): the plug-in attribute, the plug-in base class with its
 * log, and the chainloader that loads a plug-in assembly and adds each plug-in class it finds to a
 * new game object, which runs its Awake.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin() {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static void LoadPlugins(string assemblyPath) {
            ManualLogSource log = new ManualLogSource("BepInEx");
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes()) {
                BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    continue;
                log.LogInfo("Loading [" + plugin.Name + " " + plugin.Version + "]");
                // Each plug-in gets its own game object here, named by its GUID. BepInEx instead
                // adds every plug-in to one shared manager object and orders plug-ins by their
                // declared dependencies first, which this stub skips.
                new GameObject(plugin.GUID).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) {
            Log("Info", data);
        }

        public void LogWarning(object data) {
            Log("Warning", data);
        }

        public void LogError(object data) {
            Log("Error", data);
        }

        private void Log(string level, object data) {
            Console.WriteLine("[{0,-7}:{1,10}] {2}", level, sourceName, data);
        }
    }
}
