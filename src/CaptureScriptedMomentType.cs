/*
 * Type data for the capture scripted moment; it adds nothing to ScriptedMomentType.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class CaptureScriptedMomentType : ScriptedMomentType
{
    public CaptureScriptedMomentType(OctDatGlobalInitializer initializer) : base(initializer)
    {
    }
}
