/*
 * Rolls randomized material appearance for a character. A slot picks one definition by weighted
 * chance, and that definition builds a CharacterMaterial with random UV scale and offset; the
 * color and tri-color variants also tint it. Every weighted pick uses the same single pass over a
 * running chance total, so no list needs sorting or a precomputed sum. Each color is built in HSV
 * from three independently rolled ranges.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterTypeMaterialColor : OctDatGlobal
{
    public float hueFrom;
    public float hueTo;
    public float saturationFrom;
    public float saturationTo;
    public float valueFrom;
    public float valueTo;
    public float chance = 1f;

    public CharacterTypeMaterialColor (OctDatGlobalInitializer initializer) : base(initializer) {}

    /// <summary>
    /// Hue, saturation and value each draw their own Random.value, so they vary independently;
    /// Color.HSVToRGB expects each in 0 to 1.
    /// </summary>
    public Color RollColor ()
    {
        return Color.HSVToRGB(Mathf.Lerp(hueFrom, hueTo, Random.value), Mathf.Lerp(saturationFrom, saturationTo, Random.value), Mathf.Lerp(valueFrom, valueTo, Random.value));
    }
}

public class CharacterTypeMaterialDefinition : OctDatGlobal
{
    public Material material;
    public float uvScaleFrom = 1f;
    public float uvScaleTo = 1f;
    public float uvOffsetFrom;
    public float uvOffsetTo;
    public float chance = 1f;

    public CharacterTypeMaterialDefinition (OctDatGlobalInitializer initializer) : base(initializer) {}

    /// <summary>
    /// X and Y draw separately from the same range, so a range of 1 to 2 can yield a non-uniform
    /// scale such as (1.2, 1.9); offsets work the same way.
    /// </summary>
    public Vector2 RollUVScale ()
    {
        return new Vector2(Mathf.Lerp(uvScaleFrom, uvScaleTo, Random.value), Mathf.Lerp(uvScaleFrom, uvScaleTo, Random.value));
    }

    public Vector2 RollUVOffset ()
    {
        return new Vector2(Mathf.Lerp(uvOffsetFrom, uvOffsetTo, Random.value), Mathf.Lerp(uvOffsetFrom, uvOffsetTo, Random.value));
    }

    /// <summary>
    /// The plain definition adds no color; subclasses override to attach rolled colors.
    /// </summary>
    public virtual CharacterMaterial Roll (CharacterTypeMaterialSlot slot)
    {
        return new CharacterMaterial(slot, this, RollUVScale(), RollUVOffset());
    }
}

public class ColorCharacterTypeMaterialDefinition : CharacterTypeMaterialDefinition
{
    public List <CharacterTypeMaterialColor> colors = new();

    public ColorCharacterTypeMaterialDefinition (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override CharacterMaterial Roll (CharacterTypeMaterialSlot slot)
    {
        CharacterTypeMaterialColor random = null;
        float chance = 0f;
        // Each entry replaces the current pick with probability chance over the running total, so
        // it ends up chosen with probability chance over the final total. With chances 1, 1, 2 the
        // first is taken for sure, then kept against the second half the time and against the
        // third with odds 2/4, for final odds of 0.25, 0.25 and 0.5.
        foreach (var _random in colors)
        {
            chance += _random.chance;
            if (Random.value * chance < _random.chance)
                random = _random;
        }
        // An empty list, or one whose chances are all zero, leaves random null and the tint white.
        var color = Color.white;
        if (random != null)
            color = random.RollColor();
        return new ColorCharacterMaterial(slot, this, RollUVScale(), RollUVOffset(), color);
    }
}

public class TriColorCharacterTypeMaterialDefinition : CharacterTypeMaterialDefinition
{
    public List <CharacterTypeMaterialColor> redColors = new();
    public List <CharacterTypeMaterialColor> greenColors = new();
    public List <CharacterTypeMaterialColor> blueColors = new();

    public TriColorCharacterTypeMaterialDefinition (OctDatGlobalInitializer initializer) : base(initializer) {}

    public override CharacterMaterial Roll (CharacterTypeMaterialSlot slot)
    {
        // Red, green and blue lists are rolled independently, and each empty list contributes
        // white.
        return new TriColorCharacterMaterial(slot, this, RollUVScale(), RollUVOffset(), wf(redColors), wf(greenColors), wf(blueColors));
    }

    /// <summary>
    /// Same weighted pick as the single-color definition, returning white when nothing is chosen.
    /// </summary>
    internal static Color wf (List <CharacterTypeMaterialColor> colors)
    {
        CharacterTypeMaterialColor random = null;
        float chance = 0f;
        foreach (var _random in colors)
        {
            chance += _random.chance;
            if (Random.value * chance < _random.chance)
                random = _random;
        }
        var color = Color.white;
        if (random != null)
            color = random.RollColor();
        return color;
    }
}

public class CharacterTypeMaterialSlot : OctDatGlobal
{
    public string name;
    public List <string> materials = new();
    public List <CharacterTypeMaterialDefinition> definitions = new();

    public CharacterTypeMaterialSlot (OctDatGlobalInitializer initializer) : base(initializer) {}

    /// <summary>
    /// Picks a definition by weight and delegates the roll to it. Returns null when definitions is
    /// empty or all chances are zero.
    /// </summary>
    public CharacterMaterial Roll ()
    {
        CharacterTypeMaterialDefinition random = null;
        float chance = 0f;
        foreach (var _random in definitions)
        {
            chance += _random.chance;
            if (Random.value * chance < _random.chance)
                random = _random;
        }
        return random?.Roll(this);
    }
}
