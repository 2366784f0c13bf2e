/*
 * Plain data: a sub-object name, its visibility, and its color.
 */
using UnityEngine;

public class InstancedItemSubObject
{
    public string name;
    public bool visible = true;
    public Color color = Color.clear;
}
