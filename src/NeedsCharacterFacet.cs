/*
 * Character facet that owns the character's needs. It builds one need per entry in the character
 * type, ticks them all each frame unless disabled or during a startup save, and destroys them all
 * when the character dies or the facet is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class NeedsCharacterFacet : CharacterFacet
{
    public List<CharacterNeed> needs { get; private set; } = new List<CharacterNeed>();
    public bool Needs = true;

    public NeedsCharacterFacet(Character character) : base(character, Manager<CharacterManager>.Instance.needsFacetType)
    {
        foreach (var need in character.type.needs)
        {
            // Reflection calls the need class's constructor that takes the type entry; SetNeeds
            // then adds the result to the list.
            var obj = (System.Activator.CreateInstance(need.needType, need) as CharacterNeed);
            obj.SetNeeds(this);
        }
    }

    public NeedsCharacterFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public void AddNeed(CharacterNeed need)
    {
        needs.Add(need);
    }

    public void RemoveNeed(CharacterNeed need)
    {
        needs.Remove(need);
    }

    /// <summary>
    /// Returns the first need whose type name matches, or null.
    /// </summary>
    public CharacterNeed GetNeed(string name)
    {
        foreach(var need in needs)
        {
            if (need.type.name == name)
            {
                return need;
            }
        }
        return null;
    }

    public override void Destroyed()
    {
        // Runs backward because each Destroy removes the need from this list through RemoveNeed.
        for (int i = needs.Count - 1; i >= 0; --i)
        {
            needs[i].Destroy();
        }
        base.Destroyed();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        if (Needs == false)
        {
            return;
        }
        if (Manager<KingdomManager>.Instance.startupSave)
        {
            return;
        }
        if (character.dead)
        {
            for (int i = needs.Count - 1; i >= 0; --i)
            {
                needs[i].Destroy();
            }
            return;
        }
        // Runs backward so a need that removes itself while ticking does not cause another need to
        // be skipped.
        for (int i = needs.Count - 1; i >= 0; --i)
        {
            needs[i].Tick(dt);
        }
    }
}
