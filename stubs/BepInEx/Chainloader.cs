// Stand-in for BepInEx's loader: loads a plug-in assembly and adds each [BepInPlugin] class to a GameObject,
// as BepInEx does at game start (Awake runs). Not BepInEx's code.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        public static List<BaseUnityPlugin> LoadPlugin(string dllPath)
        {
            var loaded = new List<BaseUnityPlugin>();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            foreach (var type in Assembly.LoadFrom(dllPath).GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                BaseUnityPlugin.LocationStandIn = dllPath;
                loaded.Add((BaseUnityPlugin)manager.AddComponent(type));
            }
            Plugins.AddRange(loaded);
            return loaded;
        }
    }
}
