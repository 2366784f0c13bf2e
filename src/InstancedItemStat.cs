/*
 * Save-data item stat with version 40: name, sub-object, min and max bounds, a formula, and a
 * script for onMin.
 */
using System;

[OctSaveData("ItemStat", Version = "40")]
public struct InstancedItemStat
{
	public string name;

	public string subObject;

	public float min;

	public float max;

	public InstancedItemStatFormula formula;

	public OctDatScript onMin;
}
