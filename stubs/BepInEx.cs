// Stand-in for the BepInEx mod loader: only what the plug-in and the start reach.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // Set up from the plug-in's own [BepInPlugin] before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPluginAttribute metadata = GetType().GetCustomAttribute<BepInPluginAttribute>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public partial class BepInPluginAttribute : System.Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public partial class PluginInfo
    {
        public string Location { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads the plug-in DLL and adds its [BepInPlugin] class to a new GameObject, which runs its Awake.
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPluginAttribute>() != null);
            UnityEngine.GameObject holder = new UnityEngine.GameObject(type.GetCustomAttribute<BepInPluginAttribute>().Name);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return (BaseUnityPlugin)holder.AddComponent(type);
        }
    }
}
