/*
 * Builds the list of roots that files are looked up under, and loads code from mod folders. The
 * streaming assets path comes first. BeginInitialization then appends each subfolder of the game's
 * Mods folder, followed by each subfolder of the persistent-data Mods folder, with each group
 * sorted by its name prefix. Each mod's DLLs are loaded into modAssemblies and their concrete
 * manager types are instantiated into modManagers. ResolveType checks the game's own lookup first
 * and then the mod assemblies, so mod types resolve only after BeginInitialization has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

public class FileManager : Manager<FileManager>
{
    [OctSaveIgnoreField]
    public List<string> fileRoots = new List<string>();
    [OctSaveIgnoreField]
    public List<Assembly> modAssemblies = new List<Assembly>();
    [OctSaveIgnoreField]
    public List<BaseManager> modManagers = new List<BaseManager>();

    List<string> pathStack = new List<string>();

    public FileManager()
    {
        fileRoots.Add(Application.streamingAssetsPath);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        List<DirectoryInfo> modRoots = new List<DirectoryInfo>();

        if (Directory.Exists(Application.dataPath + "/../Mods/"))
        {
            var modsDirInfo = new DirectoryInfo(Application.dataPath + "/../Mods/");
            modRoots.AddRange(modsDirInfo.GetDirectories());
        }

        // Lower prefixes sort first and unprefixed folders last; equal priorities fall back to
        // reverse name order. Example: 10_Rivers, 2_Trees and Extras sort as 2_Trees, 10_Rivers,
        // Extras.
        modRoots.Sort(delegate (DirectoryInfo a, DirectoryInfo b) { return GetModPriority(a).CompareTo(GetModPriority(b)) * 2 + b.Name.CompareTo(a.Name); });

        List<DirectoryInfo> persistentModRoots = new List<DirectoryInfo>();

        if (Directory.Exists(Application.persistentDataPath + "/Mods/"))
        {
            var modsDirInfo = new DirectoryInfo(Application.persistentDataPath + "/Mods/");
            persistentModRoots.AddRange(modsDirInfo.GetDirectories());
        }

        persistentModRoots.Sort(delegate (DirectoryInfo a, DirectoryInfo b) { return GetModPriority(a).CompareTo(GetModPriority(b)) * 2 + b.Name.CompareTo(a.Name); });

        // Persistent-data mods are appended after the game-folder mods, so they always come later
        // in fileRoots.
        modRoots.AddRange(persistentModRoots);

        foreach (var modRoot in modRoots)
        {
            fileRoots.Add(modRoot.FullName);

            var dlls = modRoot.GetFiles("*.dll");

            foreach (var dll in dlls)
            {
                // Every DLL found is loaded and each BaseManager subtype in it is instantiated. A
                // type with no parameterless constructor, or an abstract one, is skipped.
                var asm = Assembly.LoadFile(dll.FullName);

                modAssemblies.Add(asm);

                var managerTypes = asm.GetTypes();

                foreach (var managerType in managerTypes)
                {
                    if (typeof(BaseManager).IsAssignableFrom(managerType) && !managerType.IsAbstract && managerType.GetConstructor(Type.EmptyTypes) != null)
                    {
                        modManagers.Add(System.Activator.CreateInstance(managerType) as BaseManager);
                    }
                }
            }
        }
    }

    public Type ResolveType(string name)
    {
        var type = Type.GetType(name);

        if (type != null)
        {
            return type;
        }

        // Mod assemblies are searched in load order and the first match wins; null means no
        // searched assembly knows the name.
        foreach (var assembly in modAssemblies)
        {
            type = assembly.GetType(name);

            if (type != null)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// The prefix before the first underscore is parsed as an int; if it does not parse, the folder counts as unprefixed.
    /// </summary>
    static int GetModPriority(DirectoryInfo modRoot)
    {
        int underscoreIndex = modRoot.Name.IndexOf('_');

        if (underscoreIndex == -1)
        {
            return int.MaxValue;
        }

        int priority;

        // Example: 3_Trees gives 3, while Trees (no underscore) and x_Trees (prefix fails to
        // parse) both give int.MaxValue.
        if (!int.TryParse(modRoot.Name.Substring(0, underscoreIndex), out priority))
        {
            return int.MaxValue;
        }

        return priority;
    }

    [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern bool PathFileExists(string path);
}
