/*
 * Variant data for a character type: name, gender, audio, voice and name lists, and a lexicon of
 * keyed generators. It also holds cosmetic and material slots, masked material names and a
 * selection weight defaulting to 1. The cosmetic slot list can only be reassigned inside the
 * class, but its contents remain mutable.
 */
using System.Collections.Generic;
using UnityEngine;

public class CharacterTypeMorpheme : OctDatGlobal
{
    public string key;
    public Generator generator;

    public CharacterTypeMorpheme (OctDatGlobalInitializer initializer) : base(initializer) {}
}

public class CharacterTypeLexicon : OctDatGlobal
{
    public List <CharacterTypeMorpheme> morphemes = new();

    public CharacterTypeLexicon (OctDatGlobalInitializer initializer) : base(initializer) {}
}

public class CharacterTypeVariant : OctDatGlobal
{
    public string name;
    public string gender;
    public AudioBank audio;
    public List <string> voices = new();
    public List <string> names = new();
    public CharacterTypeLexicon lexicon;
    public List <CharacterCosmeticSlot> cosmeticSlots { get; private set; } = new();
    public List <CharacterTypeMaterialSlot> materialSlots = new();
    public List <string> maskMaterials = new();
    public float weight = 1f;

    public CharacterTypeVariant (OctDatGlobalInitializer initializer) : base(initializer) {}
}
