/*
 * Holds the source location of parsed data and the asset references built from it. OctDatContext
 * records the root, file path and line for path resolution and error messages. The texture and
 * prefab reference structs keep their load settings and load through AssetManager when
 * constructed. MemberInfoExts finds fields or writable properties by name along the inheritance
 * chain. It reads and writes them through accessors that OctTypeManager gives for the declaring
 * type.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public struct OctDatContext
{
    public string root;
    public string path;
    public int line;
    public OctDatContext(string root, string path, int line)
    {
        this.root = root;
        this.path = path;
        this.line = line;
    }

    /// <summary>
    /// A path is tried under the root first. If no file exists there, it falls back to the
    /// streaming assets folder with no further check.
    /// </summary>
    public string ResolvePath(string path)
    {
        if (File.Exists(root + path))
        {
            return root + path;
        }
        else
        {
            return Application.streamingAssetsPath + path;
        }
    }

    public override string ToString()
    {
        // Produces text such as "name.dat Ln12" for error logs.
        return path + " Ln" + line;
    }
}

public struct OctDatTextureReference
{
    public Texture texture;
    public string root;
    public string path;

    public bool mips;
    public FilterMode filter;
    public TextureWrapMode wrap;
    public bool linear;
    public bool normals;
    public int aniso;

    public OctDatTextureReference(string root, string path, FilterMode filter = FilterMode.Point,
        TextureWrapMode wrap = TextureWrapMode.Repeat, bool mips = false, bool linear = false, bool normals = false,
        int aniso = 1)
    {
        this.root = root;
        this.path = path;
        this.filter = filter;
        this.wrap = wrap;
        this.mips = mips;
        // The stored linear flag is forced on whenever normals is set.
        this.linear = normals | linear;
        this.normals = normals;
        this.aniso = aniso;
        // Loading happens in the constructor, so building the struct triggers the asset load.
        texture = Manager<AssetManager>.Instance.LoadTexture(root + path, filter, wrap, mips, linear, normals, aniso);
    }
}

public struct OctDatPrefabReference
{
    public GameObject prefab;
    public string root;
    public string path;
    public string name;
    public bool physics;

    public OctDatPrefabReference(string root, string path, string name = null, bool physics = true)
    {
        this.root = root;
        this.path = path;
        this.name = name;
        this.physics = physics;
        // The prefab is renamed only when it loaded and a name was given.
        prefab = Manager<AssetManager>.Instance.LoadPrefab(root + path, physics);
        if (prefab != null && name != null)
        {
            prefab.name = name;
        }
    }
}

public static class MemberInfoExts
{
    /// <summary>
    /// Walks from the type up through its base types. At each level a field wins over a property. A
    /// property without a setter is passed over, and the search goes on to the base types. It
    /// returns null when nothing matches.
    /// </summary>
    public static MemberInfo TryGetMember(this Type type, string name)
    {
        for (Type refl = type; refl != null; refl = refl.BaseType)
        {
            FieldInfo field = refl.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                return field;
            }

            PropertyInfo prop =
                refl.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop != null)
            {
                if (prop.CanWrite)
                {
                    return prop;
                }

                prop = null;
            }
        }

        return null;
    }

    public static void SetValue(this MemberInfo member, object obj, object value)
    {
        // The accessor is looked up by declaring type and member name through OctTypeManager, not
        // invoked through reflection.
        OctTypeMemberInfo memberFunctions =
            Manager<OctTypeManager>.Instance.GetInfo(member.DeclaringType).GetMember(member.Name);
        memberFunctions.setter(obj, value);
    }

    public static object GetValue(this MemberInfo member, object obj)
    {
        OctTypeMemberInfo memberFunctions =
            Manager<OctTypeManager>.Instance.GetInfo(member.DeclaringType).GetMember(member.Name);
        return memberFunctions.getter(obj);
    }

    /// <summary>
    /// Anything that is not a field is treated as a property, which matches what TryGetMember
    /// returns.
    /// </summary>
    public static Type MemberType(this MemberInfo member)
    {
        if (member is FieldInfo)
        {
            return ((FieldInfo)member).FieldType;
        }
        else
        {
            return ((PropertyInfo)member).PropertyType;
        }
    }
}
