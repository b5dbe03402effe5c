// Stand-in for BepInEx's start-up, for the host: the preloader runs each patcher in BepInEx/patchers
// (Initialize, Patch on its target dlls read with Mono.Cecil from the game's managed folder, Finish),
// then the chain loader finds the plug-ins under BepInEx/plugins, orders them by their dependencies,
// skips those whose hard dependencies are missing or too old, and adds each one to a single manager
// object. The stand-in game assembly is already loaded, so a patched copy is only kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Preloader
{
    public static class Preloader
    {
        public static readonly Dictionary<string, AssemblyDefinition> PatchedAssemblies = new Dictionary<string, AssemblyDefinition>();

        static bool resolving;

        public static void Run(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            if (!resolving) { resolving = true; AssemblyLoadContext.Default.Resolving += Resolve; }
            Logging.Logger.Start(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            ManualLogSource log = Logging.Logger.CreateLogSource("Preloader");
            PatchedAssemblies.Clear();
            List<Type> patchers = new List<Type>();
            if (Directory.Exists(Paths.PatcherPluginPath))
                foreach (string dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    foreach (Type type in Bootstrap.Chainloader.Types(Assembly.LoadFrom(dll)))
                        if (type.IsAbstract && type.IsSealed && type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) != null
                            && type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AssemblyDefinition) }, null) != null)
                        {
                            log.LogInfo("Loaded patcher " + type.FullName);
                            patchers.Add(type);
                        }
            foreach (Type patcher in patchers) Invoke(patcher, "Initialize", log);
            foreach (Type patcher in patchers)
                foreach (string target in (IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null))
                {
                    string path = Path.Combine(Paths.ManagedPath, target);
                    if (!File.Exists(path)) continue;
                    if (!PatchedAssemblies.TryGetValue(target, out AssemblyDefinition assembly))
                        PatchedAssemblies[target] = assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)));
                    Invoke(patcher, "Patch", log, assembly);
                }
            foreach (Type patcher in patchers) Invoke(patcher, "Finish", log);
        }

        // Assemblies that plug-ins and patchers reference are found in their folders, as BepInEx does.
        static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            foreach (string folder in new[] { Paths.PluginPath, Paths.PatcherPluginPath })
            {
                string dll = Directory.Exists(folder) ? Directory.GetFiles(folder, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault() : null;
                if (dll != null) return context.LoadFromAssemblyPath(dll);
            }
            return null;
        }

        static void Invoke(Type patcher, string name, ManualLogSource log, params object[] args)
        {
            Type[] parameters = args.Length == 0 ? Type.EmptyTypes : new[] { typeof(AssemblyDefinition) };
            MethodInfo method = patcher.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null);
            try { method?.Invoke(null, args); }
            catch (TargetInvocationException e) { log.LogError("Patcher " + patcher.FullName + "." + name + " failed: " + e.InnerException); }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        internal static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        public static void Start()
        {
            ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
            PluginInfos.Clear();
            List<PluginInfo> found = new List<PluginInfo>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                foreach (Type type in Types(Assembly.LoadFrom(dll)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    found.Add(new PluginInfo { Metadata = metadata, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), Location = Path.GetFullPath(dll), Type = type });
                }
            log.LogInfo(found.Count + " plugins to load");
            Dictionary<string, PluginInfo> byId = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo info in found)
                if (byId.ContainsKey(info.Metadata.GUID)) log.LogWarning("Skipping [" + info + "] because a plugin with the same GUID is already loaded");
                else byId[info.Metadata.GUID] = info;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            HashSet<string> loaded = new HashSet<string>(), visiting = new HashSet<string>();
            foreach (PluginInfo info in byId.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Load(info, byId, loaded, visiting, log);
            log.LogMessage("Chainloader startup complete");
        }

        static void Load(PluginInfo info, Dictionary<string, PluginInfo> byId, HashSet<string> loaded, HashSet<string> visiting, ManualLogSource log)
        {
            string id = info.Metadata.GUID;
            if (loaded.Contains(id) || PluginInfos.ContainsKey(id) || !visiting.Add(id)) return;
            List<string> missing = new List<string>();
            foreach (BepInDependency dependency in info.Dependencies)
            {
                if (byId.TryGetValue(dependency.DependencyGUID, out PluginInfo needed)) Load(needed, byId, loaded, visiting, log);
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (!hard) continue;
                if (!loaded.Contains(dependency.DependencyGUID)) missing.Add(dependency.DependencyGUID);
                else if (byId[dependency.DependencyGUID].Metadata.Version < dependency.MinimumVersion) missing.Add(dependency.DependencyGUID + " v" + dependency.MinimumVersion + " or newer");
            }
            visiting.Remove(id);
            if (missing.Count > 0) { log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing)); return; }
            log.LogInfo("Loading [" + info + "]");
            PluginInfos[id] = info;
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
            loaded.Add(id);
        }
    }
}
