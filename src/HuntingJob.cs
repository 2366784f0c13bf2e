/// <summary>
/// Job that keeps a ranged training command going for its holder. On assignment it raises the
/// request count of an assigned ranged command, or constructs a new one if none is assigned. It
/// lowers that count before the base unassignment hook runs.
/// </summary>
public class HuntingJob : Job
{
    public HuntingJob(OctDatGlobalInitializer initializer) : base(initializer)
    {
        
    }

    public override void JobAssigned(Character character)
    {
        base.JobAssigned(character);
        TrainRangedCommand command = character.commands.GetAssignedCommand<TrainRangedCommand>();
        if (command != null)
        {
            command.IncrementRequests();
        }
        else
        {
            new TrainRangedCommand(character, null);
        }
    }

    public override void JobUnassigned(Character character)
    {
        TrainRangedCommand command = character.commands.GetAssignedCommand<TrainRangedCommand>();
        if (command != null)
        {
            command.DecrementRequests();
        }
        base.JobUnassigned(character);
    }
}
