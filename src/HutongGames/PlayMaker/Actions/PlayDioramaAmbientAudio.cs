/*
 * Sets the ambient audio override on the active diorama from a named global audio handle. Nothing
 * happens when no diorama is active. A handle that resolves to a clip installs that clip, a name
 * with no handle clears the override, and a handle that resolves to nothing leaves the override
 * unchanged.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Diorama")]
	[Tooltip("Play Ambient Audio In Diorama.")]
	public class PlayDioramaAmbientAudio : FsmStateAction
	{
		[Tooltip("Audio Handle")]
		public string handle;

		public override void Reset()
		{
			this.handle = null;
		}

		public override void OnEnter()
		{
			bool flag = DioramaBooth.Instance.dioramaBeh == null;
			if (!flag)
			{
				IAudioHandle handle = Manager<AudioManager>.Instance.global.GetHandle(this.handle);
				bool flag2 = handle != null;
				if (flag2)
				{
					AudioClipPath audioClipPath = handle.Resolve();
					bool flag3 = audioClipPath != null;
					if (flag3)
					{
						AudioClipHandle clip = audioClipPath.GetClip();
						DioramaBooth.Instance.dioramaBeh.SetAmbientOverride(clip.loadedClip);
						audioClipPath.Played();
						audioClipPath.Free();
					}
				}
				else
				{
					DioramaBooth.Instance.dioramaBeh.SetAmbientOverride(null);
				}
			}
		}
	}
}
