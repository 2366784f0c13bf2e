/*
 * Central registry for command data and live state: command types indexed by id, name and class,
 * jobs, live commands, character command facets, zones, icons and command actors, several of which
 * register themselves. Each tick it prunes destroyed or orphaned commands and cancels invalid
 * ones. It also re-checks a budgeted number of blocked commands and rebuilds the on-screen work
 * list of counts per visible type. Jobs are spread among player characters by score, either on
 * demand or when Tick consumes the flag set by AutoAssignJobsDirty. A tab tool opens or closes the
 * job matrix window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class CommandManager : Manager<CommandManager>
{
	[field: OctSaveIgnoreField]
	public List<CommandType> types { get; private set; } = new List<CommandType>();

    [OctSaveIgnoreField]
    private Dictionary<string, CommandType> typesByID = new Dictionary<string, CommandType>();

	[OctSaveIgnoreField]
	private Dictionary<string, CommandType> typesByName = new Dictionary<string, CommandType>();

    [OctSaveIgnoreField]
    private Dictionary<Type, CommandType> typesByClass = new Dictionary<Type, CommandType>();

    /// <summary>
    /// Indexes the type three ways. A later type with the same id, name or class replaces the
    /// earlier entry in that dictionary, while the list keeps both.
    /// </summary>
    public void AddType(CommandType type)
	{
		types.Add(type);
		typesByID[type.id] = type;
		typesByName[type.name] = type;
		typesByClass[type.commandClass] = type;
	}

    [field: OctSaveIgnoreField()]
	public List<Job> jobs { get; private set; } = new List<Job>();

    public List<Command> commands { get; private set; } = new List<Command>();

    /// <summary>
    /// Scratch list reused by UpdateBlocked and cleared after each use.
    /// </summary>
    [OctSaveIgnoreField]
    private List<CommandCharacterFacet> checkBlocks = new List<CommandCharacterFacet>();

    public List<CommandCharacterFacet> facets { get; private set; } = new List<CommandCharacterFacet>();

    public List<CommandZone> zones = new List<CommandZone>();

	private List<CommandIcon> icons = new List<CommandIcon>();

	private List<CommandActor> actors = new List<CommandActor>();

	[OctSaveIgnoreField]
	private int lastBlockedCheck;

	[OctSaveIgnoreField]
	public Texture jobsIcon;

	private UIElementBehavior workList;

	private List<UILabelBehavior> workListEntries = new List<UILabelBehavior>();

	private UIWindowBehavior jobMatrix;

	public void AddJob(Job job)
	{
		jobs.Add(job);
	}

	public bool autoAssignJobsDirty { get; private set; }

	public void AddZone(CommandZone zone)
	{
		zones.Add(zone);
	}

	public void RemoveZone(CommandZone zone)
	{
		zones.Remove(zone);
	}

	/// <summary>
	/// Returns the first zone of the type's zone type that contains the tile, or null.
	/// </summary>
	public CommandZone GetZone(CommandType type, TilePos tile)
	{
		foreach (CommandZone commandZone in zones)
		{
			if (commandZone.type == type.zoneType && commandZone.tiles.Contains(tile))
			{
				return commandZone;
			}
		}
		return null;
	}

	public void AddIcon(CommandIcon icon)
	{
		icons.Add(icon);
	}

	public CommandIcon GetIcon(string id)
	{
		foreach (CommandIcon commandIcon in icons)
		{
			if (commandIcon.id == id)
			{
				return commandIcon;
			}
		}
		return null;
	}

    public CommandIcon GetAttributeIcon(string attribute)
    {
        foreach (CommandIcon commandIcon in icons)
        {
            if (commandIcon.attribute == attribute)
            {
                return commandIcon;
            }
        }
        return null;
    }

	/// <summary>
	/// A new actor gets its scene object straight away.
	/// </summary>
	public void AddActor(CommandActor actor)
	{
		actors.Add(actor);
		RefreshCommandBehavior(actor);
	}

	public void RemoveActor(CommandActor actor)
	{
		actors.Remove(actor);
	}

    [field: OctSaveIgnoreField]
    public Job fireFightingJob { get; private set; }

    /// <summary>
    /// Needs fireFightingJob, which BeginInitialization finds by name; a command counts when its
    /// type is among that job's command types.
    /// </summary>
    public bool IsFireFighting(Command command)
    {
        return fireFightingJob.CommandTypeIndex(command.type) >= 0;
    }

    [field: OctSaveIgnoreField]
    public Job nursingJob { get; private set; }

    public bool IsNursing(Command command)
    {
        return nursingJob.CommandTypeIndex(command.type) >= 0;
    }

    private void ClearJobMatrix()
	{
		jobMatrix = null;
	}

	public bool autoAssignJobs { get; private set; }

	public void SetAutoAssignJobs(bool autoAssignJobs)
	{
		this.autoAssignJobs = autoAssignJobs;
		if (autoAssignJobs)
		{
			AutoAssignJobs();
		}
	}

	public Job GetJob(string name)
	{
		foreach (Job job in jobs)
		{
			if (job.name == name)
			{
				return job;
			}
		}
		return null;
	}

    public Job GetJobFromAttribute(string attribute)
    {
        foreach (Job job in jobs)
        {
            if (job.relevantAttribute == attribute)
            {
                return job;
            }
        }
        return null;
    }

	/// <summary>
	/// Returns the single job covering the type; null when no job, or more than one job, covers it.
	/// </summary>
	public Job GetJob(CommandType commandType)
	{
		Job result = null;
		foreach (Job job in jobs)
		{
			if (job.commands.Contains(commandType))
			{
				if (result == null)
				{
					result = job;
				}
				else
				{
					return null;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Ids are tried before names, so an id wins when a string matches both.
	/// </summary>
	public CommandType GetCommandType(string nameOrID)
	{
	    CommandType result;
		if (typesByID.TryGetValue(nameOrID, out result))
		{
			return result;
		}
		if (typesByName.TryGetValue(nameOrID, out result))
		{
			return result;
		}
		return null;
	}

	public CommandType GetCommandType(Command command)
	{
	    CommandType result;
		if (typesByClass.TryGetValue(command.GetType(), out result))
		{
			return result;
		}
		return null;
	}

	public CommandType GetCommandType(Type commandClass)
	{
	    CommandType result;
		if (typesByClass.TryGetValue(commandClass, out result))
		{
			return result;
		}
		return null;
	}

	public void AddCommand(Command command)
	{
		commands.Add(command);
	}

	public void RemoveCommand(Command command)
	{
		commands.Remove(command);
	}

	public void AddFacet(CommandCharacterFacet facet)
	{
		facets.Add(facet);
	}

	public void RemoveFacet(CommandCharacterFacet facet)
	{
		facets.Remove(facet);
	}

	public override void BeginInitialization()
	{
		base.BeginInitialization();
		new TabTool(jobsIcon, "Jobs", "Oct.Flow.Jobs", true, -600).AddActivatedCallback(ShowJobMatrix).AddDeactivatedCallback(HideJobMatrix).SetGlobalKey("Oct.Tools.Jobs");
		// Sorting by ascending basePriority puts negative-priority jobs first in every later pass
		// over jobs, including AutoAssignJobs.
		jobs.Sort((Job a, Job b) => a.basePriority.CompareTo(b.basePriority));
		// These lookups need the jobs already registered; a missing name leaves the field null.
		fireFightingJob = GetJob("Fire Fighting");
		nursingJob = GetJob("Nursing");
		workList = Manager<UIManager>.Instance.AddVerticalGroup(ManagerBehavior.Instance.upperRight);
		Manager<FlowManager>.Instance.AddGate("Oct.Flow.WorkList", delegate(bool value)
		{
			workList.SetActive(value);
		});
	}

	/// <summary>
	/// Walks both lists from the end, so entries that remove themselves while being cancelled or
	/// destroyed do not shift unvisited indices.
	/// </summary>
	public override void ResetGame()
	{
		for (int i = commands.Count - 1; i >= 0; i--)
		{
			commands[i].Cancel();
		}
		for (int j = facets.Count - 1; j >= 0; j--)
		{
			facets[j].Destroy();
		}
		autoAssignJobs = false;
		base.ResetGame();
	}

	public override void NewGame()
	{
		base.NewGame();
		autoAssignJobs = true;
	}

	public override void StartPlaying()
	{
		base.StartPlaying();
		// Runs AutoAssignJobs whether or not autoAssignJobs is set.
		AutoAssignJobs();
	}

	public override void PostLoad()
	{
		base.PostLoad();
		RefreshVisible();
	}

	public override void LevelChanged()
	{
		base.LevelChanged();
		RefreshVisible();
	}

	public override void NewDay()
	{
		base.NewDay();
		foreach (CommandCharacterFacet commandCharacterFacet in facets)
		{
			commandCharacterFacet.ResetTimeLogged();
		}
	}

	/// <summary>
	/// Starts at 1 plus the job level. Jobs that are not level based also add the relevant raw
	/// attribute potential plus 4.5. With factorInWork, ten times the summed work of jobs already
	/// held is subtracted, then opinion adds 1 or 2 or takes away 5 or 10. Example: level 3, raw
	/// potential 2, held work 0.4, loves: 1+3+2+4.5-4+2 = 8.5.
	/// </summary>
	public static float ScoreJob(Character character, Job job, bool factorInWork = false, bool includeBuffs = true)
	{
		if (character == null)
		{
			return 0f;
		}
		if (job == null)
		{
			return 0f;
		}
		float num = 1f;
		num += job.GetLevel(character, includeBuffs);
		if (!job.levelBased)
		{
			num += character.GetAttributeRawPotential(job.relevantAttribute) + 4.5f;
		}
		if (factorInWork)
		{
			float num2 = 0f;
			foreach (Job job2 in character.commands.jobs)
			{
				num2 += job2.work;
			}
			num -= num2 * 10f;
		}
		switch (character.pawn.GetOpinionStrength(job))
		{
		case Opinion.Strength.Likes:
			num += 1f;
			break;
		case Opinion.Strength.Loves:
			num += 2f;
			break;
		case Opinion.Strength.Dislikes:
			num -= 5f;
			break;
		case Opinion.Strength.Hates:
			num -= 10f;
			break;
		}
		return num;
	}

	/// <summary>
	/// Only living humanoids with a command facet who are not prisoners can be given jobs.
	/// </summary>
	private bool CanWork(Character character)
	{
		if (character.dead)
		{
			return false;
		}
		if (character.type.genus != CharacterType.Genus.Humanoid)
		{
			return false;
		}
		if (character.commands == null)
		{
			return false;
		}
		if (character.pawn.title.type == PawnTitleType.Prisoner)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Gives the job to the single eligible character with the highest factorInWork score who does
	/// not hold it yet; on equal scores, the earlier character in the faction list wins. Unless
	/// includeNegativeOpinions is set, only characters whose opinion strength casts to more than 1
	/// are considered.
	/// </summary>
	private void AutoAssignJob(Job job, bool includeNegativeOpinions)
	{
		Character character = null;
		float num = float.MinValue;
		foreach (Character character2 in Manager<FactionManager>.Instance.playerFaction.characters)
		{
			if (CanWork(character2) && !character2.commands.jobs.Contains(job) && (includeNegativeOpinions || (int)character2.pawn.GetOpinionStrength(job) > 1))
			{
				float num2 = ScoreJob(character2, job, true, true);
				if (num2 > num)
				{
					character = character2;
					num = num2;
				}
			}
		}
		if (character != null)
		{
			character.commands.AddJob(job);
		}
	}

	/// <summary>
	/// Only flags work when auto assignment is on; Tick performs a single rebuild however many
	/// times this was called.
	/// </summary>
	public void AutoAssignJobsDirty()
	{
		if (autoAssignJobs)
		{
			autoAssignJobsDirty = true;
		}
	}

	/// <summary>
	/// Rebuilds every job list from scratch and clears all hour limits. Round i runs once per title
	/// holder at Serf or above. In each round a job gains a worker when ceil((i+1)*workforce)
	/// &gt; ceil(i*workforce). Example: workforce 0.5 assigns in rounds 0 and 2. Jobs with negative
	/// base priority are handled only in round 0. With no title holder, nothing is reassigned.
	/// </summary>
	public void AutoAssignJobs()
	{
		if (Manager<FactionManager>.Instance.playerFaction == null)
		{
			return;
		}
		int num = 0;
		foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters)
		{
			if (character.commands != null)
			{
				character.commands.ClearJobs();
				character.commands.ClearLimits();
				if (character.pawn != null && character.pawn.title.type >= PawnTitleType.Serf)
				{
					num++;
				}
			}
		}
		for (int i = 0; i < num; i++)
		{
			foreach (Job job in jobs)
			{
				// In round 0, every workable character gets a negative-priority job when its
				// workforce is 1 or the character's opinion strength is above 1. If nobody
				// qualifies, the single best character gets it regardless of opinion.
				if (job.basePriority < 0f)
				{
					if (i != 0)
					{
						continue;
					}
					bool applied = false;
					foreach (Character character2 in Manager<FactionManager>.Instance.playerFaction.characters)
					{
						if (CanWork(character2) && (job.workforce == 1f || (int)character2.pawn.GetOpinionStrength(job) > 1))
						{
							applied = true;
							character2.commands.AddJob(job);
						}
					}
					if (applied)
                    {
                        continue;
                    }
					AutoAssignJob(job, true);
				}
				else
				{
					int num2 = Mathf.CeilToInt((float)i * job.workforce);
					int num3 = Mathf.CeilToInt((float)(i + 1) * job.workforce);
					if (num3 > num2)
					{
						// Only round 0 passes includeNegativeOpinions, so later rounds skip
						// characters whose opinion strength is 1 or lower.
						AutoAssignJob(job, i == 0);
					}
				}
			}
		}
		Manager<ResearchManager>.Instance.ResearchDirty();
	}

	/// <summary>
	/// Opens at most one window; its onClose callback clears jobMatrix, so the next call opens a
	/// fresh window.
	/// </summary>
	public void ShowJobMatrix()
	{
		if (jobMatrix == null)
		{
			Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Jobs.Screen");
			UIWindowScene uiwindowScene = Manager<UIManager>.Instance.PushScene<UIWindowScene>();
			jobMatrix = uiwindowScene.window;
			jobMatrix.onClose = (WindowCallback)Delegate.Combine(jobMatrix.onClose, new WindowCallback(ClearJobMatrix));
			jobMatrix.InstanceContents<UIJobMatrixWindowContents>();
		}
	}

	/// <summary>
	/// Closing goes through the window, so its onClose callback resets jobMatrix.
	/// </summary>
	public void HideJobMatrix()
	{
		if (jobMatrix != null)
		{
			jobMatrix.Close();
		}
	}

	/// <summary>
	/// Re-evaluates which characters are blocked from a command and returns how many CanExecute
	/// checks it made; Tick subtracts that count from its per-tick budget. Recorded facets that are
	/// not the assignee, and whose character is gone or in another faction, are unblocked when gone
	/// or able to execute. The assignee, or else every member of the command's faction, then goes
	/// through CheckForBlockRemoval. The command is marked blocked unless one of them can execute
	/// it or is already executing it.
	/// </summary>
	public int UpdateBlocked(Command command)
	{
		bool canExecute = false;
		int blockedChecks = 0;
		foreach (KeyValuePair<CommandCharacterFacet, CommandBlockedRecord> keyValuePair in command.blockedRecords)
		{
			if (keyValuePair.Key != command.assignee && (keyValuePair.Key.character == null || keyValuePair.Key.character.faction != command.faction))
			{
				CommandBlockedRecord record = keyValuePair.Value;
				if (!record.until.IsZero() && record.until < Manager<TimeManager>.Instance.seconds)
				{
					checkBlocks.Add(keyValuePair.Key);
				}
				checkBlocks.Add(keyValuePair.Key);
			}
		}
		foreach (CommandCharacterFacet commandCharacterFacet in checkBlocks)
		{
			if (commandCharacterFacet.character == null)
			{
				command.UnblockFor(commandCharacterFacet);
			}
			else
			{
				blockedChecks++;
				if (command.CanExecute(commandCharacterFacet, null, null, false))
				{
					command.UnblockFor(commandCharacterFacet);
				}
			}
		}
		checkBlocks.Clear();
		// Ranked members below Serf are simply unblocked. Others are checked only if they are
		// the assignee or hold a job covering this type with hours left today. A job whose hours
		// are used up marks the character as blocked.
		void CheckForBlockRemoval(Character character)
		{
			if (character.dead)
			{
				return;
			}
			if (character.offMap)
			{
				return;
			}
			if (character.type.genus != CharacterType.Genus.Humanoid)
			{
				return;
			}
			if (character.pawn.title.kingdom != null)
			{
				if (character.pawn.title.type < PawnTitleType.Serf)
				{
					command.UnblockFor(character.commands);
					return;
				}
			}
			if (command.executor == character.commands)
			{
			    canExecute = true;
				return;
			}
		    bool shouldCheck = false;
			if (command.assignee == character.commands)
			{
				shouldCheck = true;
			}
			else if (command.type != null)
			{
				foreach (Job job in character.commands.jobs)
				{
					if (job.commands.Contains(command.type))
					{
						if (character.commands.GetTimeLogged(job) < (float)character.commands.GetLimit(job))
						{
							shouldCheck = true;
							break;
						}
						command.BlockedFor(character.commands, 1, null);
					}
				}
			}
			else
			{
				shouldCheck = true;
			}
			if (shouldCheck)
			{
				CommandBlockedRecord blockedRecord = command.GetBlockedRecord(character.commands);
				// A block with a future expiry is kept without a fresh check.
				if (blockedRecord.blocked && !blockedRecord.until.IsZero() && blockedRecord.until > Manager<TimeManager>.Instance.seconds)
				{
					return;
				}
				blockedChecks++;
				if (command.CanExecute(character.commands, null, null, false))
				{
					command.UnblockFor(character.commands);
					canExecute = true;
				}
				return;
			}
			command.UnblockFor(character.commands);
		}
		if (command.assignee != null)
		{
		    CheckForBlockRemoval(command.assignee.character);
		}
		else if (command.faction != null)
		{
		    command.faction.VisitFactionMembers(CheckForBlockRemoval);
		}
		command.UpdateBlocked(!canExecute);
		return blockedChecks;
	}

	/// <summary>
	/// Handles the auto-assign flag first, then walks commands from the end so RemoveAt does not
	/// skip entries.
	/// </summary>
	public override void Tick(float dt)
	{
		base.Tick(dt);
		if (autoAssignJobsDirty)
		{
			autoAssignJobsDirty = false;
			if (autoAssignJobs)
			{
				AutoAssignJobs();
			}
		}
		// Budget of blocked checks per tick. Each UpdateBlocked count is subtracted, so the budget
		// can finish below zero.
		int num = 50;
		if (lastBlockedCheck == 0)
		{
			lastBlockedCheck = commands.Count;
		}
		int[] array = new int[types.Count];
		for (int i = commands.Count - 1; i >= 0; i--)
		{
			Command command = commands[i];
		    if (command.destroyed)
		    {
				commands.RemoveAt(i);
                continue;
		    }
            // Faction-less commands that have an assignee but no executor and no queue are dropped
            // from the list, unless marked to persist.
            if (command.faction == null && command.executor == null && command.queuedFor == null && command.assignee != null && !command.persistOnUnassign)
			{
				commands.RemoveAt(i);
                continue;
			}
			if (!command.Valid())
			{
                command.Cancel();
				continue;
			}
			// A command is counted on the work list only when it has a type, that type is not
			// hidden, and it is not a child. It must also have no faction or the player faction,
			// with any assignee character in the player faction.
			bool shouldShow = true;
			if (command.type == null)
			{
				shouldShow = false;
			}
			else if (command.type.hidden)
			{
				shouldShow = false;
			}
			else if (command.parent != null)
			{
				shouldShow = false;
			}
			if (shouldShow && command.faction != null && command.faction != Manager<FactionManager>.Instance.playerFaction)
			{
				shouldShow = false;
			}
			if (shouldShow && command.assignee != null && command.assignee.character != null && command.assignee.character.faction != Manager<FactionManager>.Instance.playerFaction)
			{
				shouldShow = false;
			}
			if (shouldShow)
			{
				array[types.IndexOf(command.type)]++;
			}
			// Checks resume below the cursor left by the previous tick, and reaching index 0
			// resets the cursor to the end. Example: with 200 commands, one tick may check 199
			// down to 150, leaving the cursor at 150, so the next tick starts at 149.
			if (num > 0 && i < lastBlockedCheck)
			{
			    if (i > 0)
			    {
			        lastBlockedCheck = i;
			    }
			    else
			    {
                    lastBlockedCheck = commands.Count;
			    }
				// Each command also waits until its own nextBlockedCheck in real time.
				if (Manager<TimeManager>.Instance.realtimeSeconds >= command.nextBlockedCheck)
				{
					num -= UpdateBlocked(command);
				}
			}
		}
		// Reuses existing labels for the counted types in type order, adds labels as needed, and
		// destroys leftovers.
		int j = 0;
		for (int k = 0; k < types.Count; k++)
		{
			if (array[k] > 0)
			{
				if (j < workListEntries.Count)
				{
					workListEntries[j].SetText(types[k].name + " x" + array[k]);
				}
				else
				{
					workListEntries.Add((UILabelBehavior)Manager<UIManager>.Instance.AddLabel(workList, types[k].name + " x" + array[k], false).SetAlignment(TextAlignmentOptions.Right));
				}
				j++;
			}
		}
		while (j < workListEntries.Count)
		{
			UnityEngine.Object.Destroy(workListEntries[j].gameObject);
			workListEntries.RemoveAt(j);
		}
	}

	/// <summary>
	/// Keeps the actor's scene object in step. It is removed on a hidden layer, and rebuilt with
	/// selection carried over when the prefab changes. When missing, it is created at the actor's
	/// position and rotation under the manager's transform.
	/// </summary>
	public void RefreshCommandBehavior(CommandActor actor)
	{
		if (Manager<PropManager>.Instance.LayerHidden(actor.tilePos))
		{
			if (actor.behavior != null)
			{
				UnityEngine.Object.Destroy(actor.behavior.gameObject);
			}
			return;
		}
	    bool selected = false;
		GameObject prefab = actor.GetPrefab();
		if (actor.commandBehavior != null && actor.commandBehavior.prefab != prefab)
		{
			selected = Manager<SelectionManager>.Instance.selected.Contains(actor.commandBehavior);
			UnityEngine.Object.Destroy(actor.behavior.gameObject);
			actor.SetBehavior(null);
		}
		if (actor.behavior == null)
		{
			GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(prefab);
			gameObject.transform.position = actor.pos;
			gameObject.transform.rotation = (Quaternion)actor.rot;
			gameObject.transform.parent = ManagerBehavior.Instance.transform;
		    var behavior = gameObject.AddComponent<CommandBehavior>();
			actor.SetBehavior(behavior);
			if (selected)
			{
				Manager<SelectionManager>.Instance.Select(behavior, true, true, true);
			}
		}
	}

	/// <summary>
	/// Run after loading and on level change, so each actor's scene object matches the current
	/// hidden layers.
	/// </summary>
	private void RefreshVisible()
	{
		foreach (CommandActor actor in actors)
		{
			RefreshCommandBehavior(actor);
		}
	}
}
