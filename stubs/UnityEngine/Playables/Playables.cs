// Stand-in for the Unity engine (UnityEngine.Playables): the playable types the game's timeline track derives from, and PlayableDirector. Nothing is played.
namespace UnityEngine.Playables
{
	public struct Playable
	{
	}

	public struct PlayableGraph
	{
	}

	public struct FrameData
	{
	}

	public abstract class PlayableBehaviour
	{
		public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
	}

	public abstract class PlayableAsset : ScriptableObject
	{
		public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
	}

	public struct ScriptPlayable<T> where T : class, new()
	{
		public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0) => default;

		public static implicit operator Playable(ScriptPlayable<T> playable) => default;
	}

	public class PlayableDirector : Behaviour
	{
		public double duration => 0.0;
		public double time { get; set; }

		public void Evaluate() { }
	}
}
