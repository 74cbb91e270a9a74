// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, BaseUnityPlugin with its Logger (written to
// the console), Paths.ConfigPath (set by the host), and HarmonyX's UnpatchSelf over Lib.Harmony.
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
    public string GUID { get; } public string Name { get; } public string Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
}
public abstract class BaseUnityPlugin : MonoBehaviour {
    Logging.ManualLogSource logger;
    protected Logging.ManualLogSource Logger => logger ??= new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
}
public static class Paths { public static string ConfigPath { get; set; } }
/// <summary>HarmonyX, the Harmony that BepInEx ships, has UnpatchSelf; Lib.Harmony calls it UnpatchAll(id).</summary>
public static class HarmonyExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
namespace BepInEx.Logging {
public sealed class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
}
}
namespace BepInEx.Bootstrap { public static class Chainloader { } }
