/*
 * Data-defined diorama with prefab, camera name and characters; non-default instances register
 * with DioramaManager.
 */
using System.Collections.Generic;
using UnityEngine;

public class Diorama : OctDatGlobal
{
    public string unityPrefab;

    public DioramaBehavior prefab;

    public string camera = "Camera";

    public List<DioramaCharacter> characters = new List<DioramaCharacter>();

    public Diorama(OctDatGlobalInitializer initializer) : base(initializer)
    {
        if (!initializer.forDefaults)
        {
            Manager<DioramaManager>.Instance.AddDiorama(this);
        }
    }
}
