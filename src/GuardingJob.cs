/// <summary>
/// Job that keeps both a melee and a ranged training command going for whoever holds it. On
/// assignment, each command that is already assigned has its request count raised; where none is
/// assigned, a new one is constructed for the character. Unassignment lowers the count of whichever
/// commands exist, and only then calls the base hook. HuntingJob raises the same ranged command, so
/// a character holding both jobs has two requests on it, and each unassignment removes one.
/// </summary>
public class GuardingJob : Job
{
    public GuardingJob(OctDatGlobalInitializer initializer) : base(initializer)
    {
        
    }
    
    public override void JobAssigned(Character character)
    {
        base.JobAssigned(character);
        TrainMeleeCommand command = character.commands.GetAssignedCommand<TrainMeleeCommand>();
        if (command != null)
        {
            command.IncrementRequests();
        }
        else
        {
            new TrainMeleeCommand(character, null);
        }
        TrainRangedCommand command2 = character.commands.GetAssignedCommand<TrainRangedCommand>();
        if (command2 != null)
        {
            command2.IncrementRequests();
        }
        else
        {
            new TrainRangedCommand(character, null);
        }
    }

    public override void JobUnassigned(Character character)
    {
        TrainMeleeCommand command = character.commands.GetAssignedCommand<TrainMeleeCommand>();
        if (command != null)
        {
            command.DecrementRequests();
        }
        TrainRangedCommand command2 = character.commands.GetAssignedCommand<TrainRangedCommand>();
        if (command2 != null)
        {
            command2.DecrementRequests();
        }
        base.JobUnassigned(character);
    }
}
