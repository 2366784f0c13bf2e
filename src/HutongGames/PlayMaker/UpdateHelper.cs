/*
 * Offers a static SetDirty for an FSM whose body is empty, so calls change nothing.
 */
using UnityEngine;

namespace HutongGames.PlayMaker
{
	public class UpdateHelper
	{
		public static void SetDirty(Fsm fsm)
		{
		}

		private static bool editorPrefLoaded;
	}
}
