/*
 * Save-data struct with version 1 counting items as a total and an available count.
 */
using System;

[OctSaveData("ItemCount", Version = "1")]
public struct ItemCount
{
	public int total;

	public int available;
}
