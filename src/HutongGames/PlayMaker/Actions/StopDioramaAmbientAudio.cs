/*
 * Clears the ambient audio override on the active diorama, doing nothing when no diorama is
 * active.
 */
namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Diorama")]
	[Tooltip("Stop Ambient Audio In Diorama.")]
	public class StopDioramaAmbientAudio : FsmStateAction
	{
		public override void OnEnter()
		{
			bool flag = DioramaBooth.Instance.dioramaBeh != null;
			if (flag)
			{
				DioramaBooth.Instance.dioramaBeh.SetAmbientOverride(null);
			}
		}
	}
}
