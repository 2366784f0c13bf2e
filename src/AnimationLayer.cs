/// <summary>
/// Playback state of one animation layer: the clip name, its track, the time and the rate. A
/// value type: AnimationFacet copies it out, changes it and writes it back.
/// </summary>
public struct AnimationLayer
{
	public string anim;

	public AnimationTrack track;

	public float time;

	public float rate;
}
