/*
 * A named subject with a fixed importance of 1 that returns its name for logging, display and
 * string form; GetImportance ignores its argument, and Information.GetReactions skips subjects of
 * this type.
 */
using UnityEngine;

public class HighLevelInformationSubject : OctDatGlobal, ISubject
{
    public string name { get; private set; }
    public float importance { get; private set; } = 1;

	public HighLevelInformationSubject(OctDatGlobalInitializer initializer) : base(initializer) { }

    public float GetImportance(float opinionDot = 0) { return this.importance; }

    public string GetLogName() { return this.name; }

    public string GetName() { return this.name; }

    public override string ToString() { return this.name; }
}
