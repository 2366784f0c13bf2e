/*
 * Serializable list operation enum whose values differ from declaration order: Add is 0, Modify 1,
 * Remove 2.
 */
using System;
using UnityEngine;

[Serializable]
public enum OctDatListOp
{
	Add,
	Remove = 2,
	Modify = 1
}
