/*
 * Places a command in the world as an actor. The actor registers with CommandManager when created
 * with a command and unregisters when destroyed. Its properties, interactions, name and selection
 * grouping all come from that command.
 */
using System;
using UnityEngine;

public class CommandActor : Actor {
    public CommandBehavior commandBehavior {
        get => behavior as CommandBehavior;
    }
    public Command command {
        get;
        private set;
    }

    /// <summary>
    /// Unlike the command constructor, this one leaves command unset and does not register the
    /// actor.
    /// </summary>
    public CommandActor(OctSaveInitializer initializer) : base(initializer) {
    }

    public CommandActor(Command command, Vector3 pos) : base(pos) {
        this.command = command;
        Manager<CommandManager>.Instance.AddActor(this);
    }

    protected override void Destroyed() {
        Manager<CommandManager>.Instance.RemoveActor(this);
        base.Destroyed();
    }

    public override void VisitProperties(IActorPropertyVisitor visitor) {
        base.VisitProperties(visitor);
        visitor.VisitSharedCommandProperty(command.type.name, null, command, true, null, 0, false, null);
        command.VisitProperties(visitor);
    }

    public override void VisitThirdPersonInteractions(Character forCharacter, Action<IThirdPersonInteraction> visitor) {
        base.VisitThirdPersonInteractions(forCharacter, visitor);
        command.VisitThirdPersonInteractions(forCharacter, visitor);
    }

    public override bool CanAddToSelection(Actor selected) {
        if (base.CanAddToSelection(selected) == false) {
            return false;
        }

        // After the base check passes, selected is cast to CommandActor, and grouping is decided
        // by the two commands' types.
        CommandActor as_command_actor = (CommandActor)selected;
        return command.CanAddToSelection(as_command_actor.command);
    }

    public virtual GameObject GetPrefab() {
        return null;
    }

    public override string GetName() {
        return command.type.name;
    }
}

public class CommandBehavior : ActorBehavior {
}
