using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A UI shadow with one vertex buffer shared by every graphic, so mesh effects such as
/// UINicerOutline build their copies without allocating; users empty it when done.
/// </summary>
public class UINicerShadow : Shadow {
	protected static List<UIVertex> verts = new List<UIVertex>();
}
