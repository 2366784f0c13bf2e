/*
 * Plays a named animation on a diorama character found by key in the active diorama's context.
 * Nothing happens if the key or animation name is null or no diorama is active. It also does
 * nothing if the value under the key is not a conversation speaker, or if the diorama has no
 * character instance for that speaker.
 */
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory("Diorama")]
	[Tooltip("Play an Animation on a Diorama Character.")]
	public class PlayDioramaCharacterAnimation : FsmStateAction
	{
		[Tooltip("Character Key")]
		public string key;
		public string animation;
		/// <summary>
		/// Passed unchanged to PlayAnimation along with blend; Reset restores the defaults of true
		/// and false.
		/// </summary>
		public bool randomTime = true;
		public bool blend = false;

		public override void Reset()
		{
			this.key = null;
			this.animation = null;
			this.randomTime = true;
			this.blend = false;
		}

		public override void OnEnter()
		{
			bool flag = this.key == null || this.animation == null || DioramaBooth.Instance.dioramaBeh == null;
			if (!flag)
			{
				IConversationSpeaker conversationSpeaker = DioramaBooth.Instance.dioramaBeh.context.GetValue(this.key) as IConversationSpeaker;
				bool flag2 = conversationSpeaker != null;
				if (flag2)
				{
					DioramaCharacterInstance speaker = DioramaBooth.Instance.dioramaBeh.GetSpeaker(conversationSpeaker);
					bool flag3 = speaker != null;
					if (flag3)
					{
						speaker.PlayAnimation(this.animation, this.randomTime, this.blend);
					}
				}
			}
		}
	}
}
