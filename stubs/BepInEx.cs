// Stand-in for BepInEx, the plugin loader: the plugin attribute and base class, its logger, the
// config folder, and the chainloader that puts each plugin of an assembly on a manager object.
// Also the one member of HarmonyX (the Harmony that BepInEx ships) that the plugin calls and
// Lib.Harmony lacks.
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttribute(typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The folder where plugins keep their settings and data; the host sets it.</summary>
        public static string ConfigPath { get; set; } = System.IO.Path.GetTempPath();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { System.Console.WriteLine("[Info   :" + SourceName + "] " + data); }
        public void LogWarning(object data) { System.Console.WriteLine("[Warning:" + SourceName + "] " + data); }
        public void LogError(object data) { System.Console.WriteLine("[Error  :" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Adds every plugin class of the assembly to a new manager object, which runs their Awake,
        /// and returns that object. Destroying it unloads the plugins.
        /// </summary>
        public static GameObject LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Type t in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false))
                    manager.AddComponent(t);
            return manager;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes the patches made under this instance's id and no others.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
