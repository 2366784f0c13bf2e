/*
 * Plays a UI sound through the UI manager from a named global audio handle at the set volume,
 * skipping names with no handle.
 */
namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Diorama")]
	[Tooltip("Play UI Audio.")]
	public class PlayUISound : FsmStateAction
	{
		public string handle;
		/// <summary>
		/// Passed to PlayAudio as given; Reset restores 1.
		/// </summary>
		public float volume = 1f;

		public override void Reset()
		{
			base.Reset();
			this.handle = null;
			this.volume = 1f;
		}

		public override void OnEnter()
		{
			IAudioHandle handle = Manager<AudioManager>.Instance.global.GetHandle(this.handle);
			bool flag = handle != null;
			if (flag)
			{
				Manager<UIManager>.Instance.PlayAudio(handle, this.volume, 1f);
			}
		}
	}
}
