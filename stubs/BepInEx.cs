// Stand-in for BepInEx (BepInEx, BepInEx.Logging, BepInEx.Configuration): a plug-in's attributes, its Logger (to the console) and its Config (entries in memory).
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)] public sealed class BepInPlugin : Attribute { public BepInPlugin(string GUID,string Name,string Version){this.Name=Name;} public string Name{get;} }
[AttributeUsage(AttributeTargets.Class,AllowMultiple=true)] public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID,string MinimumDependencyVersion){} }
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { protected BaseUnityPlugin(){Logger=new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);} protected ManualLogSource Logger{get;} public ConfigFile Config{get;}=new ConfigFile(); }
}
namespace BepInEx.Logging {
public class ManualLogSource { public ManualLogSource(string sourceName){SourceName=sourceName;} public string SourceName{get;}
    public void LogInfo(object data)=>Log("Info",data); public void LogError(object data)=>Log("Error",data); void Log(string level,object data)=>Console.WriteLine($"[{level,-5}:{SourceName,12}] {data}"); }
}
namespace BepInEx.Configuration {
/// <summary>
/// Keeps only the default value and ignores section, key and description; BepInEx also loads a
/// saved value from the plug-in's config file.
/// </summary>
public class ConfigFile { public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description)=>new ConfigEntry<T>{Value=defaultValue}; }
public class ConfigEntry<T> { public T Value{get;set;} }
}
