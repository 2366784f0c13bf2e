/*
 * Defines parsed data values that turn into runtime objects. GetValue receives the type wanted and
 * any existing value and returns the converted result. Failures are logged against the value's
 * context and return null. Strings convert to types, enums, custom parseable types or primitives.
 * Texture and sprite values load through AssetManager, and references resolve ids through
 * OctDatManager.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;

public class OctDatProperty
{
    [NonSerialized] public string name;
    public OctDatValue value;
}

public abstract class OctDatValue
{
    [NonSerialized] public OctDatContext context;

    public abstract object GetValue(Type expectedType, object existing);
}

public abstract class OctDatContainer : OctDatValue
{
}

public class OctDatString : OctDatValue
{
    public string value;

    public override object GetValue(Type expectedType, object existing)
    {
        // Type names are resolved through FileManager.
        if (expectedType == typeof(Type))
        {
            Type type = Manager<FileManager>.Instance.ResolveType(value);
            if (type == null)
            {
                Manager<OctDatManager>.Instance.LogError(context, "Failed To Find Type: " + value);
                return null;
            }
            return type;
        }
        else if (expectedType.IsEnum)
        {
            // Enum names match without regard to case.
            return Enum.Parse(expectedType, value, ignoreCase: true);
        }
        else if (typeof(IOctDatFromString).IsAssignableFrom(expectedType))
        {
            // The object is created without running any constructor or field initializer, so
            // FromString must set up all its state.
            IOctDatFromString tInst = (IOctDatFromString)FormatterServices.GetUninitializedObject(expectedType);
            tInst.FromString(value);
            return tInst;
        }
        else
        {
            // Invariant culture means "1.5" parses as one and a half in any locale.
            return Convert.ChangeType(value, expectedType,  CultureInfo.InvariantCulture);
        }
    }
}

public class OctDatColor : OctDatValue
{
    public Color value;

    public override object GetValue(Type expectedType, object existing)
    {
        return value;
    }
}

public class OctDatVector : OctDatValue
{
    public Vector3 value;

    public override object GetValue(Type expectedType, object existing)
    {
        return value;
    }
}

public class OctDatRotation : OctDatValue
{
    public Quaternion value;

    public override object GetValue(Type expectedType, object existing)
    {
        if (expectedType == typeof(Rotator))
        {
            // The quaternion is converted with Rotator's explicit cast only when a Rotator is
            // asked for.
            return (Rotator)value;
        }
        else
        {
            return value;
        }
    }
}

public class OctDatTexture : OctDatValue
{
    public string path;
    public FilterMode filter = FilterMode.Bilinear;
    public TextureWrapMode wrap = TextureWrapMode.Repeat;
    public bool mips;
    public bool linear;
    public bool normals;
    public int aniso = 1;

    public override object GetValue(Type expectedType, object existing)
    {
        // Asking for the reference struct keeps the load settings alongside the texture. Any other
        // type gets the bare loaded texture.
        if (expectedType == typeof(OctDatTextureReference))
        {
            return new OctDatTextureReference(context.root, path, filter, wrap, mips, linear, normals, aniso);
        }
        else
        {
            return Manager<AssetManager>.Instance.LoadTexture(context.root + path, filter, wrap, mips, linear, normals, aniso);
        }
    }
}

public class OctDatSprite : OctDatTexture
{
    public int left;
    public int right;
    public int top;
    public int bottom;

    public override object GetValue(Type expectedType, object existing)
    {
        // Anything other than a Texture2D, such as a failed load, yields null.
        Texture2D tex = base.GetValue(expectedType, existing) as Texture2D;
        if (tex != null)
        {
            // The whole texture is used with a centered pivot and 100 pixels per unit. The border
            // is given in left, bottom, right, top order.
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.Tight, new Vector4(left, bottom, right, top));
        }
        else
        {
            return null;
        }
    }
}

public class OctDatReference : OctDatValue
{
    public string id;

    public override object GetValue(Type expectedType, object existing)
    {
        // The object is looked up by id. Asking for OctDatObject returns the definition itself,
        // and any other type returns its registered instance, with null and a logged error when
        // that instance is missing.
        OctDatObject octObj = Manager<OctDatManager>.Instance.GetOctDatObject(id);
        if (octObj == null)
        {
            Manager<OctDatManager>.Instance.LogError(context, "Failed to lookup reference: " + id);
            return null;
        }
        else if(expectedType == typeof(OctDatObject))
        {
            return octObj;
        }

        object inst = octObj.Instance();
        if(inst == null)
        {
            Manager<OctDatManager>.Instance.LogError(context, "Attempting to reference unregistered object: " + id);
            return null;
        }

        return inst;
    }
}
