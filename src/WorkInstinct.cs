using UnityEngine;

using System.IO;
using System.Text;
using System.Globalization;

/// <summary>
/// Decides whether a villager wants to work and which queued command it wants; Execute then tries
/// to take that command.
/// </summary>
public class WorkInstinct : Instinct {
	public static bool LogPriorities = false;

	float score;

	public Command desiredCommand { get; private set; }

	TimeStamp nextWorkCheck;
	TimeStamp nextPriorityCheck;

	bool work = true;

	public WorkInstinct() {
		nextWorkCheck = Manager<TimeManager>.Instance.seconds;
		nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
	}

	public WorkInstinct(OctSaveInitializer initializer) : base(initializer) {
	}

	public bool IsOnBreak() {
		return !work;
	}

	/// <summary>
	/// Returns 0 when the character cannot work, 0.25 under micro control, and otherwise a score
	/// from the desired command: 3.5 for firefighting, 3 for nursing, 0.25 for anything else.
	/// </summary>
	public override float Score() {
		CommandCharacterFacet commands = instincts.character.commands;
		Character character = instincts.character;

		WorkCommandPriorityEnv env = new WorkCommandPriorityEnv();
		env.This = this;
		env.character = character;
		env.commands = commands;

		if(character.downed) {
			return 0f;
		}
		if(character.resting) {
			return 0f;
		}
		if(character.enlisted) {
			return 0f;
		}
		if(character.IsUpset()) {
			return 0f;
		}
		if(character.attachedTo != null) {
			return 0f;
		}

		if(instincts.character.commands.micro) {
			return 0.25f;
		}

		// A destroyed or invalid desired command is dropped and triggers a fresh search within
		// about half a second.
		if(desiredCommand != null) {
			if(desiredCommand.destroyed) {
				desiredCommand = null;
				nextPriorityCheck = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(-0.5f, 0.5f, 2f);
			}
			else if(!desiredCommand.Valid()) {
				//Cancel invalid ones so we get a better dekritting
				desiredCommand.Cancel();
				desiredCommand = null;
				nextPriorityCheck = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(-0.5f, 0.5f, 2f);
			}
		}

		if(Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) {
			// Only titled characters from Serf upward work in the player faction; everyone below
			// never works here.
			if(character.pawn.title.type >= PawnTitleType.Serf) {
				//Knights get 2hr shifts

				string schedule = character.GetScheduleAt(-1);
				if(!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Schedule")) {
					//Always work if we should be working and the schedule system isn't activated
					if(!work) {
						work = true;
						nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
					}
				}
				else if(schedule == "work") {
					//Always work if we should be working

					if(!work) {
						work = true;
						nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
					}
				}
				else if(schedule == null) {
					//Decide whether we want to work during leisure

					if(Manager<TimeManager>.Instance.seconds >= nextWorkCheck) {
						// Obedience, when present, replaces the opinion of the ruler.
						float opinion = character.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler);
						if(character.pawn.obedience != null) {
							opinion = character.pawn.obedience.GetValue();
						}

						// Comfort is doubled, capped at 1 and square-rooted, so half comfort
						// already counts fully; 0.125 gives 0.5.
						float comfort = Mathf.Pow(Mathf.Min(character.stats.GetNormalizedStatValue("Comfort") * 2f, 1f), 0.5f);

						opinion = (opinion + comfort) * 0.5f;

						// Ranges from 0.25 at opinion 0 to 0.925 at opinion 1; opinion 0.5 gives
						// about 0.65.
						float workChance = 0.25f + 0.675f * Mathf.Pow(opinion, 0.75f);

						bool shouldWork = Random.value <= workChance;
						if(shouldWork != work) {
							work = shouldWork;
							nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
						}

						// Working characters recheck about twice as late as idle ones, roughly 30
						// to 90 seconds against 15 to 45.
						nextWorkCheck = Manager<TimeManager>.Instance.seconds + 60f * (work ? 2 : 1) * OctoberMath.DistributedRandom(0.25f, 0.75f, 2f);
					}
				}
				else {
					//Never work in any other scheduled activity, e.g. sleeping

					work = false;
				}
			}
			else {
				work = false;
			}
		}
		else if(Manager<FactionManager>.Instance.playerFaction != null) {
			if(!character.AreEnemies(Manager<FactionManager>.Instance.playerFaction)) {
				//This is a non-enemy of our faction, use rep as work opinion
				//Never work against a ruler we don't like, lol
				if(Manager<TimeManager>.Instance.seconds >= nextWorkCheck) {
					float opinion = character.pawn.GetOpinionValue(Manager<FactionManager>.Instance.playerFaction.kingdom.ruler);
					// Maps opinion from -1..1 to 0..1 first; the chance then runs from -0.25 to
					// 0.75, so at opinion -1 they never work.
					opinion = (opinion + 1f) * 0.5f;

					float workChance = -0.25f + Mathf.Pow(opinion, 0.75f);

					bool shouldWork = Random.value <= workChance;
					if(shouldWork != work) {
						work = shouldWork;
						nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
					}

					nextWorkCheck = Manager<TimeManager>.Instance.seconds + 60f * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
				}
			}
			else {
				//Not working for faction we hate
				work = false;
			}
		}

		// A full rescan. Each change in work state resets nextPriorityCheck so that the rescan
		// happens at once.
		if(Manager<TimeManager>.Instance.seconds >= nextPriorityCheck) {
			var writer = (TextWriter)null;
			if(Debug.isDebugBuild && LogPriorities) {
				writer = new StreamWriter(Application.persistentDataPath + "/" + instincts.character.GetName() + ".priorities", false, Encoding.Default);
			}

			desiredCommand = null;

			WorkTakePriorityEnv desired = new WorkTakePriorityEnv();
			desired.desiredPriority = float.MaxValue;
			desired.desiredScore = float.MaxValue;
			desired.desiredHeuristic = float.MaxValue;

			//Prefer current commands as a base
			if(command != null) {
				float commandPriority;
				float commandScore;
				float commandHeuristic;
				if(CalculateCommandPriority(command, out commandPriority, out commandScore, out commandHeuristic, ref env)) {
					desiredCommand = command;
					desired.desiredPriority = commandPriority;
					desired.desiredScore = commandScore;
					desired.desiredHeuristic = commandHeuristic;
				}
				else {
					command.Unassign();
				}
			}

			// Iterates backwards because Cancel below may remove commands from this list.
			for(int i = Manager<CommandManager>.Instance.commands.Count-1; i >= 0; i--) {
				WorkTakeCommandEnv potential = new WorkTakeCommandEnv();
				potential.potCommand = Manager<CommandManager>.Instance.commands[i];
				Command potCommand = potential.potCommand;

				if(potCommand.queuedFor != null) {
					//This command is already queued for another character
					continue;
				}
				if(potCommand.executor != null) {
					if(potCommand.executor == commands) {
						//We are already executing this command
						continue;
					}

					//This command has already been executed by someone else

					bool takeover = false;

					// A player-aligned character may take over a command run by someone else only
					// while its research progress is below 1.
					if(potCommand.assignee == null || potCommand.assignee == commands) {
						if(Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) && potCommand.ResearchProgress(commands) < 1f) {
							//If the current executor is an idiot, we can take it over since we're player-aligned
							takeover = true;
						}
					}

					if(!takeover) {
						continue;
					}
				}
				if(!Manager<FactionManager>.Instance.IsPlayerFaction(potCommand.faction) && potCommand.assignee != commands && (potCommand.assignee != null || Manager<FactionManager>.Instance.IsPlayerFaction(instincts.character.faction))) {
					//We ignore commands not in faction that aren't specifically assigned to us or an unassigned player command
					continue;
				}
				if(potCommand.IsBlockedFor(commands)) {
					//We are blocked from doing this command, skipping
					continue;
				}

				if(!potCommand.Valid()) {
					//Invalid commands shouldn't stay in the queue, cancel it and move on
					potCommand.Cancel();
					continue;
				}

				// Comparison order: lower score wins, then lower priority, then lower heuristic
				// (distance). Commands without a type compare only by priority and heuristic.
				if(CalculateCommandPriority(potCommand, out potential.commandPriority, out potential.commandScore, out potential.commandHeuristic, ref env)) {
					if(desiredCommand != null) {
						if(desiredCommand.type != null) {
							if(potCommand.type != null) {
								if(potential.commandScore < desired.desiredScore) {
									//Lowest score takes command
									TryTakingCommand(ref env, ref desired, ref potential);
								}
								else if(potential.commandScore == desired.desiredScore) {
									//Same score, try other factors
									if(potential.commandPriority < desired.desiredPriority) {
										TryTakingCommand(ref env, ref desired, ref potential);
									}
									else if(potential.commandPriority == desired.desiredPriority) {
										//Same priority, pick closest
										if(potential.commandHeuristic < desired.desiredHeuristic) {
											TryTakingCommand(ref env, ref desired, ref potential);
										}
									}
								}
							}
							else {
								//Metajobs don't have score
								if(potential.commandPriority < desired.desiredPriority) {
									TryTakingCommand(ref env, ref desired, ref potential);
								}
								else if(potential.commandPriority == desired.desiredPriority) {
									//Same priority, pick closest
									if(potential.commandHeuristic < desired.desiredHeuristic) {
										TryTakingCommand(ref env, ref desired, ref potential);
									}
								}
							}
						}
						else {
							//Regular jobs don't have score
							if(potential.commandPriority < desired.desiredPriority) {
								TryTakingCommand(ref env, ref desired, ref potential);
							}
							else if(potential.commandPriority == desired.desiredPriority) {
								//Same priority, pick closest
								if(potential.commandHeuristic < desired.desiredHeuristic) {
									TryTakingCommand(ref env, ref desired, ref potential);
								}
							}
						}
					}
					else {
						TryTakingCommand(ref env, ref desired, ref potential);
					}

					if(writer != null) {
						writer.WriteLine(potCommand.ToString() + ": Pri:" + potential.commandPriority + " Score:" + potential.commandScore + " Dist:" + potential.commandHeuristic.ToString("0.##", NumberFormatInfo.InvariantInfo) + (desiredCommand == potCommand ? " *" : ""));
					}
				}
			}

			if(writer != null) {
				writer.Close();
				writer = null;
			}

			if(work) {
				if(desiredCommand == null) {
					// With nothing found, the next search comes 1.2 to 13.2 seconds later; with a
					// command, 30 to 90 seconds later.
					nextPriorityCheck = Manager<TimeManager>.Instance.seconds + 60f * (0.2f * (0.1f + Random.value));
				}
				else {
					nextPriorityCheck = Manager<TimeManager>.Instance.seconds + 60f * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
				}
			}
			else {
				// Characters on break rescan every 7.5 to 22.5 seconds.
				nextPriorityCheck = Manager<TimeManager>.Instance.seconds + (60f * 1f/4f) * OctoberMath.DistributedRandom(0.5f, 1.5f, 2f);
			}
		}


		if(desiredCommand != null) {
			if(Manager<CommandManager>.Instance.IsFireFighting(desiredCommand)) {
				return 3.5f;
			}
			else if(Manager<CommandManager>.Instance.IsNursing(desiredCommand)) {
				return 3f;
			}

			return 0.25f;
		}

		return 0f;
	}

	protected override void CommandUnassigned(Command command) {
		base.CommandUnassigned(command);

		if(command == desiredCommand) {
			desiredCommand = null;
			nextPriorityCheck = Manager<TimeManager>.Instance.seconds + OctoberMath.DistributedRandom(-0.5f, 0.5f, 2f);
		}
	}

	public override NeedDeltaReason ComfortState() {
		return new NeedDeltaReason("Working", -10f);
	}

	public override void Deactivate() {
		if(instincts != null) {
			FightInstinct fight = instincts.instinct as FightInstinct;
			if(fight != null) {
				HuntCharacterCommand hunt = command as HuntCharacterCommand;
				if(hunt != null && fight.target == hunt.target) {
					CommandUnassigned(hunt);
				}
			}
		}

		base.Deactivate();
	}

	public override void Execute() {
		base.Execute();

		Character character = instincts.character;
		CommandCharacterFacet commands = character.commands;

		// A store command is wrapped in a transport command before the attempt. On failure the
		// command is released and the search reruns right away.
		if(!commands.micro) {
			if(command != desiredCommand) {
				StoreItemCommand storeCommand = desiredCommand as StoreItemCommand;
				if(storeCommand != null) {
					//See if we can transport
					desiredCommand = new TransportItemsCommand(character, storeCommand);
				}

				if(!AttemptCommand(desiredCommand)) {
					//Garbage out
					desiredCommand.FailedToAssign(commands);
					desiredCommand = null;
					nextPriorityCheck = Manager<TimeManager>.Instance.seconds;
					return;
				}
			}
		}
	}

	struct WorkCommandPriorityEnv {
		public CommandCharacterFacet commands;
		public Character character;
		public WorkInstinct This;
	}

	/// <summary>
	/// Returns false and leaves score at MaxValue when this character may not take the command.
	/// Unprioritized commands get +10 to priority.
	/// </summary>
	bool CalculateCommandPriority(Command scoreCommand, out float priority, out float score, out float heuristic, ref WorkCommandPriorityEnv e) {
		score = float.MaxValue;
		heuristic = float.MaxValue;
		priority = scoreCommand.GetPriority(e.commands) + (scoreCommand.prioritized ? 0 : 10);

		TransportItemsCommand transport = scoreCommand as TransportItemsCommand;
		if(transport != null) {
			//Find seed command
			scoreCommand = transport.GetSeedCommand();
			// Transports are scored through their seed command; without one they are skipped.
			if(scoreCommand == null) {
				//Skip commands that either can't get items, or are the destinations of a transporter
				return false;
			}
		}

		bool mine = false;
		if(scoreCommand.faction == e.character.faction) {
			//Either we're a player faction, or we're a citizen of the same nation
			if(scoreCommand.assignee == null) {
				//No assignee, we can take
				mine = true;
			}
			else if(scoreCommand.assignee == e.commands) {
				//We were assigned, it's ours
				mine = true;
			}
		}
		else if(scoreCommand.assignee == e.commands) {
			//Not our faction, but we were assigned
			mine = true;
		}

		if(mine) {
			if(Manager<FactionManager>.Instance.IsPlayerFaction(e.character.faction)) {
				if(scoreCommand.type != null) {
					if(work) {
						//Player faction has command limits in place...
						//Check our tag categories

						int tagIndex = -1;
						int typeIndex = -1;

						// Uses the first job of the character that lists this type and is under
						// its time limit. Earlier jobs and types score lower, and so win: 200 per
						// job slot and 20 per type slot.
						for(int t = 0; t < e.commands.jobs.Count; t++) {
							var job = e.commands.jobs[t];
							typeIndex = job.CommandTypeIndex(scoreCommand.type);
							if(typeIndex != -1 && e.commands.GetTimeLogged(job) < e.commands.GetLimit(job)) {
								tagIndex = t;
								break;
							}
						}

						//If we got a valid tag, this command is a-go
						if(tagIndex != -1) {
							// Unprioritized work is offset by 2500, or by 5000 for low priority
							// work, so prioritized commands always sort first.
							score = ((scoreCommand.prioritized ? 0 : (scoreCommand.type.lowPriorityWork ? 5000 : 2500)) + tagIndex * 200 + typeIndex * 20) + (float)priority;
						}
						else if(scoreCommand.assignee == e.commands) {
							//Command is assigned, this is fine, let it come through
							score = priority;
						}
						else if(!Manager<FlowManager>.Instance.IsGateOpen("Oct.Flow.Jobs")) {
							//Work in progress... STAY OUT
							//Let micro jobs through
							for(int t = 0; t < Manager<CommandManager>.Instance.jobs.Count; t++) {
								var job = Manager<CommandManager>.Instance.jobs[t];
								typeIndex = job.CommandTypeIndex(scoreCommand.type);
								if(typeIndex != -1) {
									tagIndex = t;
								}
							}

							// While the jobs flow gate is closed, the larger 12500/15000 offsets
							// keep these commands below any command that matched a job.
							score = (scoreCommand.prioritized ? 0 : (scoreCommand.type.lowPriorityWork ? 15000 : 12500)) + tagIndex * 200 + typeIndex * 20 + (float)priority;
						}
						else {
							//No tags or assignment, can't do it!
						}
					}
				}
				else {
					//No command type, assume can do
					score = priority;
				}
			}
			else {
				//We can do whatever here, this is assigned or otherwise ours
				score = priority;
			}
		}
		else if(scoreCommand.faction != null) {
			//Not our command but no one was assigned, might be wild rabbit / tree we can do
			if(scoreCommand.assignee == null && !Manager<FactionManager>.Instance.IsPlayerFaction(instincts.character.faction)) {
				//AI can do guest stuff
				if(scoreCommand.type != null && scoreCommand.type.guestsHelp) {
					//This is a guest friendly command, we can do this

					//Decide if we want to check jobs first
					bool checkPriority = false;

					if(Manager<FactionManager>.Instance.IsPlayerFaction(scoreCommand.faction)) {
						//Our guests doing our commands
						//Only take them if we are working
						checkPriority = work;
					}
					else if(!instincts.character.AreEnemies(scoreCommand.faction) && (Manager<FactionManager>.Instance.IsPlayerEnemy(scoreCommand.faction) == Manager<FactionManager>.Instance.IsPlayerEnemy(instincts.character.faction))) {
						//Different faction jobs, allowed if we aren't enemies and are on the same side
						checkPriority = true;
					}

					if(checkPriority) {
						//Check if our opinion of it is too low to do it
						for(int t = 0; t < Manager<CommandManager>.Instance.jobs.Count; t++) {
							var job = Manager<CommandManager>.Instance.jobs[t];
							int typeIndex = job.CommandTypeIndex(scoreCommand.type);
							if(typeIndex != -1) {
								var jobOpinion = e.commands.character.pawn.GetOpinion(job);
								if(jobOpinion != null) {
									// For negative base priority jobs a NoOpinion strength is
									// enough; any other job needs Likes, or the command
									// is refused.
									if(job.basePriority < 0f) {
										//Low priority jobs can be done on default
										if(jobOpinion.GetStrength() < Opinion.Strength.NoOpinion) {
											//Ignore this command
											return false;
										}
									}
									else if(jobOpinion.GetStrength() < Opinion.Strength.Likes) {
										//Ignore this command
										return false;
									}
								}
							}
						}

						score = priority;
					}
				}
			}
		}
		else if(scoreCommand.assignee == e.commands) {
			//We can do whatever here, this is assigned or otherwise ours
			score = priority;
		}

		if(score < float.MaxValue) {
			heuristic = scoreCommand.GetHeuristic(e.commands);
			return true;
		}

		return false;
	}

	struct WorkTakePriorityEnv {
		public float desiredPriority;
		public float desiredScore;
		public float desiredHeuristic;
	}

	struct WorkTakeCommandEnv {
		public Command potCommand;
		public float commandPriority;
		public float commandScore;
		public float commandHeuristic;
	}

	/// <summary>
	/// Takes the resolved command only if it can execute. Otherwise it marks the resolved command,
	/// and the original if different, as failed for this character.
	/// </summary>
	void TryTakingCommand(ref WorkCommandPriorityEnv commandEnv, ref WorkTakePriorityEnv priorityEnv, ref WorkTakeCommandEnv potCommandEnv) {
		Command taken = potCommandEnv.potCommand.GetCommand(commandEnv.commands);
		if(taken != null) {
			if(taken.CanExecute(commandEnv.commands, null, null, false)) {
				desiredCommand = taken;
				priorityEnv.desiredPriority = potCommandEnv.commandPriority;
				priorityEnv.desiredScore = potCommandEnv.commandScore;
				priorityEnv.desiredHeuristic = potCommandEnv.commandHeuristic;
			}
			else {
				taken.FailedToAssign(commandEnv.commands);
				if(taken != potCommandEnv.potCommand) {
					potCommandEnv.potCommand.FailedToAssign(commandEnv.commands);
				}
			}
		}
		else {
			potCommandEnv.potCommand.FailedToAssign(commandEnv.commands);
		}
	}
}
