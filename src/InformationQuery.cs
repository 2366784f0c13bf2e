/*
 * An OctScript type built from an OctDat global initializer that adds nothing to its base.
 */
using UnityEngine;

public class InformationQuery : OctScript
{
	public InformationQuery(OctDatGlobalInitializer initializer) : base(initializer) { }
}
