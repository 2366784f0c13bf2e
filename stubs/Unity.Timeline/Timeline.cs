// Stand-in for Unity's Timeline package (UnityEngine.Timeline): the track base and the attributes the game's post-processing track uses. Nothing is played.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
	public abstract class TrackAsset : PlayableAsset
	{
		/// <summary>A track makes no playable of its own here.</summary>
		public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => default;
	}

	public class TrackClipTypeAttribute : Attribute
	{
		public TrackClipTypeAttribute(Type clipClass) { }
	}

	public class TrackBindingTypeAttribute : Attribute
	{
		public TrackBindingTypeAttribute(Type type) { }
	}
}
