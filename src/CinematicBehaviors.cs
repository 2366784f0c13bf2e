/*
 * Timeline track bound to a PostProcessVolume whose clips, on each frame they play, enable depth
 * of field and write their focus settings into the volume's profile.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Timeline;
using UnityEngine.UI;

[System.Serializable]
public class OctPostProcessPlayableBehavior : PlayableBehaviour
{
	public float focalDistance = 3f;
    public float focalLength = 55f;
    public float aperture = 7.5f;

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        base.ProcessFrame(playable, info, playerData);

        // The track binding arrives as playerData; with no volume bound, the frame is skipped.
        var volume = playerData as PostProcessVolume;
        if (volume != null)
        {
        	// sharedProfile is the profile asset itself, so these values stay set after the clip
        	// ends.
        	var dof = volume.sharedProfile.GetSetting<DepthOfField>();

        	dof.active = true;
            dof.focusDistance.value = focalDistance;
            dof.focalLength.value = focalLength;
            dof.aperture.value = aperture;
        }
    }
}

public class OctPostProcessPlayableAsset : PlayableAsset
{
    public OctPostProcessPlayableBehavior template;

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        // Each clip gets its own behaviour cloned from the template's fields.
        return ScriptPlayable<OctPostProcessPlayableBehavior>.Create(graph, template);
    }
}

[TrackBindingType(typeof(PostProcessVolume))]
[TrackClipType(typeof(OctPostProcessPlayableAsset))]
public class OctPostProcessTrack : TrackAsset
{}
