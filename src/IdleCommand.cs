/*
 * Keeps a character idle by requesting an IdleVerb whenever its current body verb is something
 * else. The command has no completion condition of its own.
 */
using UnityEngine;

public class IdleCommand : Command
{
    public IdleCommand(Actor owner) : base(owner)
    {
    }

    public IdleCommand(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override string ToString()
    {
        return "Idling";
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        var ec = executor.character;

        // Because this check runs every tick, an IdleVerb is requested again whenever something
        // else replaces it.
        if(!(ec.bodyVerbs.verb is IdleVerb))
        {
            ec.bodyVerbs.AttemptTransition(new IdleVerb());
        }
    }
}
