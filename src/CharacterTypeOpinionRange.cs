/*
 * Abstract opinion range with defaults for center, bounds, range, exponent and minimum similarity;
 * subclasses decide through Affects which subjects it covers.
 */
using UnityEngine;

public abstract class CharacterTypeOpinionRange : OctDatGlobal
{
    public float center = 0f;
    public float min = -1f;
    public float max = 1f;
    public float range = 1f;
    public float exp = 3f;
    public float minSimilarity = -1f;

    public CharacterTypeOpinionRange (OctDatGlobalInitializer initializer) : base(initializer) {}

    public abstract bool Affects (ISubject subject);
}
