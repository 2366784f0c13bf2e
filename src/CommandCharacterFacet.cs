/*
 * Holds one character's command state: the command being run, a queue of commands to run after it,
 * an ordered job list, and per-job daily hour limits and logged hours. AttemptExecute assigns a
 * command now, possibly replacing the current one. AttemptQueue runs a command at once when idle,
 * or otherwise appends it to the queue. When the current command ends, ClearCommand pulls queued
 * commands in order. Tick drops the command when the character is unavailable or the command is
 * out of time, and otherwise ticks the deepest child command. Adding or removing a job notifies
 * that job through JobAssigned or JobUnassigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Profiling;

public class CommandCharacterFacet : CharacterFacet
{
	/// <summary>
	/// Commands waiting to run after the current one, in order. Null stands for an empty queue:
	/// AttemptQueue creates the list lazily, and Dequeue and ClearQueue reset it to null.
	/// </summary>
	public List<Command> queue;

	private Job job;

	private float commandStartTime;

	/// <summary>
	/// Save-load constructor; unlike the character constructor, it does not register the facet with
	/// CommandManager.
	/// </summary>
	public CommandCharacterFacet(OctSaveInitializer initializer) : base(initializer)
	{
	}

	public CommandCharacterFacet(Character character) : base(character, null)
	{
		Manager<CommandManager>.Instance.AddFacet(this);
	}

	/// <summary>
	/// Releases the current command and the character's personal commands, then unregisters from
	/// CommandManager before the base teardown.
	/// </summary>
	public override void Destroyed()
	{
		if (command != null)
		{
			command.Unassign();
			command = null;
		}
		character.CancelPersonalCommands();
		Manager<CommandManager>.Instance.RemoveFacet(this);
		base.Destroyed();
	}

	/// <summary>
	/// Appends to the end of the list, so the new job comes last in JobAt and ChooseRelevantSkill
	/// order; List.Add does not reject a job already present.
	/// </summary>
	public void AddJob(Job job)
	{
		jobs.Add(job);
		job.JobAssigned(character);
	}

	public void RemoveJob(Job job)
	{
		job.JobUnassigned(character);
		jobs.Remove(job);
	}

	public void ClearJobs()
	{
		foreach (Job job in jobs)
		{
			job.JobUnassigned(character);
		}
		jobs.Clear();
	}

	public int JobIndex(Job job)
	{
		return jobs.IndexOf(job);
	}

	public int JobCount()
	{
	    return jobs.Count;
	}

    /// <summary>
    /// Returns null past the end of the list instead of throwing.
    /// </summary>
    public Job JobAt(int index)
    {
        if (index >= jobs.Count)
        {
            return null;
        }
        return jobs[index];
    }

	/// <summary>
	/// Moves a held job to index by shifting the jobs between its old and new slots by one; for
	/// moves, index is clamped to the last slot. A job not yet held is inserted at index instead,
	/// which List.Insert requires to be within 0..Count, and the job is notified. Example:
	/// [A,B,C,D] moving A to 2 copies B into 0, C into 1, then A into 2, giving [B,C,A,D].
	/// </summary>
	public void JobTo(Job job, int index)
	{
	    int jobIndex = JobIndex(job);
		if (jobIndex == -1)
		{
			jobs.Insert(index, job);
			job.JobAssigned(character);
			return;
		}
		if (index > jobs.Count - 1)
		{
			index = jobs.Count - 1;
		}
		if (index > jobIndex)
		{
			for (int k = jobIndex; k < index; k++)
			{
				jobs[k] = jobs[k + 1];
			}
		}
		else if (index < jobIndex)
		{
		    for (int k = jobIndex; k > index; k--)
		    {
		        jobs[k] = jobs[k - 1];
		    }
		}
		jobs[index] = job;
	}

	/// <summary>
	/// Resolves the command through GetCommand, then refuses it if it is already executing, is a
	/// child, or is queued anywhere. Failing the availability or CanExecute checks calls
	/// FailedToAssign. A command already in this queue returns true without being added again.
	/// </summary>
	public bool AttemptQueue(Command command)
	{
		if (command == null)
		{
			return false;
		}
		command = command.GetCommand(this);
		if (command == null)
		{
			return false;
		}
	    if (command.executor != null)
	    {
	        return false;
	    }
	    if (command.parent != null)
	    {
	        return false;
	    }
	    if (command.queuedFor != null)
	    {
	        return false;
	    }
		// With nothing running, no queue is needed, so the command executes at once as a micro
		// order.
		if (this.command == null)
		{
			return AttemptExecute(command, true, false);
		}
		bool result = true;
		if (result)
		{
			if (character.offMap)
			{
                result = false;
			}
            if (character.dead)
            {
                result = false;
            }
            if (character.downed)
            {
                result = false;
            }
            if (character.attachedTo != null)
            {
                result = false;
            }
		}
	    OctScriptContext context = null;
		if (result)
		{
            context = OctScriptContext.AllocateContext();
            if (!command.CanExecute(this, context, null, true))
			{
				result = false;
			}
		}
		if (result)
		{
		    if (queue == null)
		    {
		        queue = new List<Command>();
	        }
	        else if (queue.Contains(command))
            {
                return true;
            }
			command.QueueFor(this);
		    queue.Add(command);
		    // The path visualizer is redrawn whenever the queue or current command changes, as in
		    // AttemptExecute and ClearCommand.
		    if (character.pather.visualizer != null)
		    {
		        character.pather.visualizer.MarkDirty();
		    }
		    return result;
		}
		command.FailedToAssign(this);
		return false;
	}

    /// <summary>
    /// Only a command actually in the queue is told to dequeue. Emptying the queue sets it back to
    /// null, which also ends the loop in ClearCommand.
    /// </summary>
    public void Dequeue(Command command)
    {
        if (queue != null && queue.Remove(command))
        {
            command.Dequeue(true);
            if (queue.Count == 0)
            {
                queue = null;
            }
        }
    }

    /// <summary>
    /// Tells every queued command to dequeue, then drops the whole list at once rather than
    /// removing entries one by one.
    /// </summary>
    public void ClearQueue()
    {
        if (queue != null)
        {
            for (int i = 0; i < queue.Count; i++)
            {
                queue[i].Dequeue(true);
            }
            queue = null;
        }
    }

	/// <summary>
	/// Daily hour limits cycle through 1..24, with 24 stored as no entry (see GetLimit). Increasing
	/// from 23 removes the entry, giving 24; increasing from 24 wraps to 1.
	/// </summary>
	public void IncreaseLimit(Job job)
	{
		int num;
		if (timeLimit.TryGetValue(job, out num))
		{
			if (num == 23)
			{
				timeLimit.Remove(job);
			}
			else
			{
				timeLimit[job] = num + 1;
			}
		}
		else
		{
			timeLimit[job] = 1;
		}
	}

	/// <summary>
	/// Mirror of IncreaseLimit: 1 steps to 24 by removing the entry, and 24 steps down to 23.
	/// </summary>
	public void DecreaseLimit(Job job)
	{
	    int num;
		if (timeLimit.TryGetValue(job, out num))
		{
			if (num == 1)
			{
				timeLimit.Remove(job);
			}
			else
			{
				timeLimit[job] = num - 1;
			}
		}
		else
		{
			timeLimit[job] = 23;
		}
	}

	/// <summary>
	/// Jobs without an entry get the full 24 hours; CommandManager.UpdateBlocked compares this with
	/// GetTimeLogged.
	/// </summary>
	public int GetLimit(Job job)
	{
	    int result;
		if (timeLimit.TryGetValue(job, out result))
		{
			return result;
		}
		return 24;
	}

	public void ClearLimits()
	{
		timeLimit.Clear();
	}

	/// <summary>
	/// Accumulates logged hours per job; the first delta creates the entry.
	/// </summary>
	public void DeltaTimeLogged(Job job, float delta)
	{
		float result;
		if (timeLogged.TryGetValue(job, out result))
		{
			timeLogged[job] = result + delta;
			return;
		}
		timeLogged[job] = delta;
	}

	/// <summary>
	/// Adds the hours of the current command, when it belongs to this job, to the hours already
	/// logged. Example: 2.5 logged plus a current command at 1.0 gives 3.5.
	/// </summary>
	public float GetTimeLogged(Job job)
	{
		float num = 0f;
	    if (command != null && command.job == job)
        {
			num += command.GetHoursAssigned();
		}
		float result;
	    if (timeLogged.TryGetValue(job, out result))
	    {
	        num += result;
	    }
		return num;
	}

	/// <summary>
	/// Called from CommandManager.NewDay, so logged hours count per day.
	/// </summary>
	public void ResetTimeLogged()
	{
		timeLogged.Clear();
	}

	public Command command { get; private set; }

	/// <summary>
	/// True while the current command was given as a micro order; it decides how a later non-micro
	/// command may replace it.
	/// </summary>
	public bool micro { get; private set; }

	public void SetMicro(bool micro)
	{
		this.micro = micro;
	}

    /// <summary>
    /// Order is meaningful: JobTo rearranges it, and ChooseRelevantSkill prefers attributes of
    /// earlier jobs.
    /// </summary>
    public List<Job> jobs { get; private set; } = new List<Job>();

    /// <summary>
    /// Hour limit per job; a missing key means 24.
    /// </summary>
    private Dictionary<Job, int> timeLimit = new Dictionary<Job, int>();

	/// <summary>
	/// Hours logged per job, cleared each new day.
	/// </summary>
	private Dictionary<Job, float> timeLogged = new Dictionary<Job, float>();

	/// <summary>
	/// Without micro, a running micro command keeps its place while character.CanMicro(false)
	/// holds. A running normal command is kept when the new command's GetPriority is greater, so a
	/// lower value wins. Example: with current 30, a new 20 replaces it and a new 40 is refused.
	/// Refusals after the command resolves call FailedToAssign, except the early return taken when
	/// the command is still attached elsewhere.
	/// </summary>
	public bool AttemptExecute(Command command, bool micro = false, bool fromQueue = false)
	{
		if (command == null)
		{
			return false;
		}
		command = command.GetCommand(this);
		if (command == null)
		{
			return false;
		}
		bool result = true;
		if (!command.Valid())
		{
			result = false;
		}
	    if (result)
	    {
	        if (this.command != null && !micro)
	        {
	            if (this.micro)
	            {
	                if (character.CanMicro(false))
	                {
	                    result = false;
	                }
	            }
	            else if (command.GetPriority(this) / 10f > this.command.GetPriority(this) / 10f)
	            {
	                result = false;
	            }
	        }
	    }
		if (result)
		{
			if (character.offMap)
			{
                result = false;
			}
            if (character.dead)
            {
                result = false;
            }
            if (character.downed)
            {
                result = false;
            }
            if (character.attachedTo != null)
            {
                result = false;
            }
		}
		if (result)
		{
			using (OctScriptContext.OctScriptScopedContext context = OctScriptContext.AllocateScopedContext())
			{
				if (!command.CanExecute(this, context, null, micro))
				{
					result = false;
				}
				if (result)
				{
				    // A micro order may take an unassigned command away from whatever executes it,
				    // parents it or queues it, freeing it for assignment here.
				    if (micro && command.assignee == null)
				    {
				        if (command.executor != null)
				        {
                            command.Unassign();
                        }
                        else if (command.parent != null)
				        {
                            command.Unassign();
                        }
                        else if (command.queuedFor != null)
				        {
                            command.Dequeue(false);
				        }
				    }
				    // If detaching did not free the command it is left alone, and this return
				    // skips FailedToAssign.
				    if (command.executor != null)
				    {
					    return false;
				    }
				    if (command.parent != null)
				    {
					    return false;
				    }
				    if (command.queuedFor != null)
				    {
					    return false;
				    }
				    // A direct order discards the queue; commands taken from the queue by
				    // ClearCommand keep the rest of it.
				    if (!fromQueue)
				    {
                        ClearQueue();
                    }
					// The previous command is released before the new one is assigned. If that
					// assignment then fails, the facet is left with no command and micro off.
					if (this.command != null)
					{
						this.command.Unassign();
					}
					this.micro = micro;
					// A ProfilerMarker named after the command class times each Assign call in the
					// Unity profiler.
					using (new ProfilerMarker(command.GetType().Name + ".Assign").Auto())
					{
						if (command.Assign(this, context))
						{
							this.command = command;
						}
						else
						{
							this.micro = false;
							this.command = null;
							result = false;
						}
					}
					if (character.pather.visualizer != null)
					{
						character.pather.visualizer.MarkDirty();
					}
				}
			}
		}
		if (!result)
		{
			command.FailedToAssign(this);
		}
		return result;
	}

    /// <summary>
    /// Ends the current command and tries queued commands front to back. Each command is removed
    /// before its attempt, so one that fails is dropped rather than retried. The loop stops at the
    /// first success, or when Dequeue sets the queue to null. Micro is reset only when nothing from
    /// the queue started.
    /// </summary>
    public void ClearCommand()
    {
        command = null;
        if (character.pather.visualizer != null)
        {
            character.pather.visualizer.MarkDirty();
        }
        while (queue != null)
        {
            Command next = queue[0];
            Dequeue(next);
            if (AttemptExecute(next, true, true))
            {
                return;
            }
        }
        if (micro)
        {
            micro = false;
        }
    }

    /// <summary>
    /// Drops the command whenever the character is attached, downed, dead or off map, or when the
    /// command is out of time. Otherwise it ticks the innermost command of the child chain.
    /// </summary>
    public override void Tick(float dt)
    {
        // Recurses down the child chain so only the innermost command ticks. An invalid command at
        // any level is unassigned, and a research block stops the walk for this tick.
        void TickIfNoChild(Command command)
        {
            if (!command.Valid())
            {
                command.Unassign();
                return;
            }
            if (command.BlockOnResearch(command.executor))
            {
                return;
            }
            if (command.child != null)
            {
                TickIfNoChild(command.child);
                return;
            }
            command.Tick(dt);
        }
        base.Tick(dt);
        if ((character.attachedTo != null) || character.downed || character.dead || character.offMap)
        {
            if (command != null)
            {
                command.Unassign();
                command = null;
            }
            return;
        }
        if (command != null)
        {
            if (command.OutOfTime())
            {
                command.Unassign();
                command = null;
                return;
            }
            TickIfNoChild(command);
        }
    }

    /// <summary>
    /// Linear scan of every command in CommandManager; returns the first of type T assigned to this
    /// facet, or default when there is none.
    /// </summary>
    public T GetAssignedCommand<T>()
	{
		foreach (Command command in Manager<CommandManager>.Instance.commands)
		{
			if (command is T && command.assignee == this)
			{
				return (T)((object)command);
			}
		}
		return default(T);
	}

    /// <summary>
    /// Returns whichever attribute belongs to the earlier job in the list; ties, including neither
    /// appearing, favour first. Example: job attributes [other, second, first] give second.
    /// </summary>
    public string ChooseRelevantSkill(string first, string second)
    {
        int firstIndex = int.MaxValue;
        int secondIndex = int.MaxValue;
        for (int i = 0; i < jobs.Count; i++)
        {
            string attribute = jobs[i].relevantAttribute;
            if (attribute == first)
            {
                firstIndex = Math.Min(firstIndex, i);
            }
            else if (attribute == second)
            {
                secondIndex = Math.Min(secondIndex, i);
            }
        }
        if (firstIndex <= secondIndex)
        {
            return first;
        }
        return second;
    }

    /// <summary>
    /// Matches by job name only.
    /// </summary>
    public bool IsAssignedTo(string jobName)
    {
        foreach (Job job in jobs)
        {
            if (job.name == jobName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds the current command's text only when the character debug display is on.
    /// </summary>
    public override void VisitProperties(IActorPropertyVisitor visitor)
	{
		base.VisitProperties(visitor);
	    if (Manager<CharacterManager>.Instance.debugEnabled)
		{
			visitor.VisitSingleTextProperty("Command", (command != null) ? command.ToString() : "");
		}
	}
}
