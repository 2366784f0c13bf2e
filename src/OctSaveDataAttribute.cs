using System;

/// <summary>
/// Names the tag a type is saved under, with the data version it was written at. Applies to
/// classes, structs and enums alike.
/// </summary>
public class OctSaveDataAttribute : Attribute
{
	public string tag { get; private set; }

	public string Version { get; set; }

	public OctSaveDataAttribute(string tag)
	{
		this.tag = tag;
	}
}
