/*
 * A pending conversation about a pawn joining the ruler. Its notification times out after half a
 * day to a day and a half, and it destroys itself as soon as the pawn stops wanting to join.
 */
using System;

public class JoinImportantConversation : ImportantConversation
{
    /// <summary>
    /// With Random.value between 0 and 1, the timeout is 0.5 to 1.5 days' worth of seconds.
    /// </summary>
    public JoinImportantConversation(Pawn pawn, Pawn ruler, Party party, ScriptableConversation conversation, string notification) : base(pawn, ruler, party, conversation, notification, TimeManager.SecondsPerDay * (0.5f + UnityEngine.Random.value))
    {

    }

    public JoinImportantConversation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    public override void Tick(float dt)
    {
        if (pawn.WantsToJoinRuler(ruler) == false)
        {
            Destroy();
            return;
        }
    }
}
