/*
 * Chooses and starts petitions and tracks their history. Types register themselves into a list,
 * and Tick runs the active petition if there is one. Otherwise, when IsGoodTime allows, Tick first
 * tries the explicit queue. Then, once the nextPetition time has passed, it draws a random type
 * weighted by draw score and priority. Both paths run the type's castings and proc conditions
 * against a reference-counted script context, then run the proc or proc-failed operations. Heard
 * types and last-heard times by tag are kept for conditions to query.
 */
using System.Collections.Generic;
using UnityEngine;

public class PetitionManager : Manager<PetitionManager>
{
	public void AddType(PetitionType type)
	{
		types.Add(type);
	}

	public PetitionType GetType(string id)
	{
		foreach (PetitionType type in types)
		{
			if (type.id == id)
			{
				return type;
			}
		}
		return null;
	}

	/// <summary>
	/// Stamps the tag with the current time. LastHeard compares against this stamp.
	/// </summary>
	public void UpdateLastHeardByTag(string tag)
	{
		lastHeardByTag[tag] = Manager<TimeManager>.Instance.seconds;
	}

	public TimeStamp LastHeard(string tag)
	{
		if (lastHeardByTag.TryGetValue(tag, out var value))
		{
			return value;
		}
		return TimeStamp.Zero;
	}

	/// <summary>
	/// Keeps heardTypes free of duplicates, so HasHeardType is a plain membership test.
	/// </summary>
	public void AddHeardType(PetitionType type)
	{
		if (!heardTypes.Contains(type))
		{
			heardTypes.Add(type);
		}
	}

	public bool HasHeardType(PetitionType type)
	{
		return heardTypes.Contains(type);
	}

	public Petition petition { get; private set; }

	public void SetPetition(Petition petition)
	{
		this.petition = petition;
	}

	public TimeStamp nextPetition { get; private set; }

	/// <summary>
	/// Moves the next random draw to now plus afterMinutes. The value is added straight to the
	/// current seconds value with no unit conversion.
	/// </summary>
	public void EvaluatePetitions(float afterMinutes = 0f)
	{
		nextPetition = Manager<TimeManager>.Instance.seconds + afterMinutes;
	}

	/// <summary>
	/// Not saved: the list is refilled as PetitionType objects are constructed with non-default
	/// initializers.
	/// </summary>
	[OctSaveIgnoreField]
	List<PetitionType> types = new List<PetitionType>();

	public List<QueuedPetition> petitionQueue { get; private set; } = new List<QueuedPetition>();


	/// <summary>
	/// Queued entries are tried one per Tick, in list order, while no petition is active. An entry
	/// stays queued until a trigger succeeds.
	/// </summary>
	public void QueuePetition(PetitionType type, Pawn petitioner = null, OctScriptContext context = null)
	{
		petitionQueue.Add(new QueuedPetition(type, petitioner, context));
	}

	/// <summary>
	/// Returns null without side effects when a petition is already active or type is null.
	/// Otherwise it runs the casting and proc steps and returns the new Petition, or null if they
	/// fail.
	/// </summary>
	public Petition TryTriggerPetition(PetitionType type, Pawn petitioner = null, OctScriptContext context = null)
	{
		if (type == null)
		{
			return null;
		}
		Petition petition = null;
		if (this.petition == null)
		{
			// A caller-supplied context gets an extra reference, and a new one is allocated
			// otherwise. Either way the Free below releases exactly the reference taken here, so
			// the caller still owns its own.
			if (context != null)
			{
				context.Reference();
			}
			else
			{
				context = OctScriptContext.AllocateContext();
			}
			context.SetValue("type", type);
			context.SetValue("kingdom", Manager<KingdomManager>.Instance.playerKingdom);
			context.SetValue("ruler", Manager<KingdomManager>.Instance.playerKingdom.ruler);
			if (petitioner != null)
			{
				context.SetValue("petitioner", petitioner);
			}

			var succeeded = true;
			// Every casting runs, even after one fails, so later castings still fill the context.
			// Only a failed non-optional casting blocks the petition.
			foreach (PetitionCasting casting in type.castings)
			{
				if (!casting.Cast(context) && !casting.optional)
				{
					succeeded = false;
				}
			}

			// ScoreProc multiplies the proc conditions together and is 1 when there are none. Any
			// zero factor therefore sends the type down the failed path.
			if (succeeded && type.ScoreProc(context) > 0f)
			{
				petition = new Petition(type, context);
				foreach (OctScriptOperation procOperation in type.procOperations)
				{
					if (procOperation != null)
					{
						procOperation.Execute(context);
					}
				}
			}
			else
			{
				foreach (OctScriptOperation procFailedOperation in type.procFailedOperations)
				{
					if (procFailedOperation != null)
					{
						procFailedOperation.Execute(context);
					}
				}
			}
			context.Free();
		}
		return petition;
	}

	[OctSaveIgnoreField]
	OctScriptContext globalContext = new OctScriptContext();

	[OctSaveIgnoreField]
	List<OctScriptCondition> globalConditions = new List<OctScriptCondition>();

	public const bool PetitionsEnabled = true;
	/// <summary>
	/// The active petition is destroyed, but the petition property itself is not cleared here. The
	/// queue and lastHeardByTag are also left as they are.
	/// </summary>
	public override void ResetGame()
	{
		base.ResetGame();
		nextPetition = TimeStamp.Zero;
		if (petition != null)
		{
			petition.Destroy();
		}
		heardTypes.Clear();
	}

	public override void StartPlaying()
	{
		base.StartPlaying();
		nextPetition = Manager<TimeManager>.Instance.seconds;
	}

	List<PetitionType> heardTypes = new List<PetitionType>();
	Dictionary<string, TimeStamp> lastHeardByTag = new Dictionary<string, TimeStamp>();

	/// <summary>
	/// Every check must pass for a new petition. It fails during the intro, during any
	/// conversation, scripted scene or speech, or while the player ruler's character is dead. It
	/// also fails if any global condition scores exactly 0, or if any player-faction character is
	/// enlisted.
	/// </summary>
	bool IsGoodTime()
	{
		if (ManagerBehavior.Instance.isIntro)
		{
			return false;
		}
		if (Manager<ConversationManager>.Instance.inConversation)
		{
			return false;
		}
		if (Manager<ConversationManager>.Instance.scriptableInstance != null)
		{
			return false;
		}
		if (Manager<ConversationManager>.Instance.inSpeech)
		{
			return false;
		}
		if (Manager<KingdomManager>.Instance.playerKingdom != null &&
		    Manager<KingdomManager>.Instance.playerKingdom.ruler.character.dead)
		{
			return false;
		}
		foreach (OctScriptCondition global in globalConditions)
		{
			if (global.Score(globalContext) == 0f)
			{
				return false;
			}
		}

		if (Manager<FactionManager>.Instance.playerFaction != null)
		{
			foreach (Character character in Manager<FactionManager>.Instance.playerFaction.characters)
			{
				if (character.enlisted)
				{
					return false;
				}
			}
		}
		return true;
	}
	
	public override void Tick(float dt)
	{
		base.Tick(dt);
		// Nothing runs outside active play, on the main menu, without a player faction or while
		// the UI prop is hidden. While the game is in any of these states, time passes without
		// draws.
		if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Playing)
		{
			return;
		}
		if (ManagerBehavior.Instance.isMainMenu)
		{
			return;
		}
		if (Manager<FactionManager>.Instance.playerFaction == null)
		{
			return;
		}
		if (!Manager<PropManager>.Instance.IsVisible("UI"))
		{
			return;
		}
		if (petition != null)
		{
			petition.Tick(dt);
		}
		else if (IsGoodTime()) {
			if (petitionQueue.Count > 0)
			{
				// At most one queued petition starts per tick; the loop breaks after the first
				// success. TryTriggerPetition took and released its own reference, so the queue's
				// reference to the context is freed here before the entry is removed.
				for (var j = 0; j < petitionQueue.Count; j++)
				{
					if (TryTriggerPetition(petitionQueue[j].type, petitionQueue[j].petitioner,
						    petitionQueue[j].context) != null)
					{
						if (petitionQueue[j].context != null)
						{
							petitionQueue[j].context.Free();
						}
						petitionQueue.RemoveAt(j);
						break;
					}
				}
			}
		}
		// The random draw only happens once the scheduled time has passed. A queued petition that
		// started earlier in this same tick makes petition non-null, which blocks the draw.
		if (Manager<TimeManager>.Instance.seconds > nextPetition)
		{
			var succeeded = true;
			if (this.petition != null)
			{
				succeeded = false;
			}  
			else if (!IsGoodTime())
			{
				succeeded = false;
			}
			if (succeeded)
			{
				// The next draw is scheduled 30 to 90 units ahead, because (0.5 + Random.value) *
				// 60 spans 0.5 * 60 to 1.5 * 60. This happens whether or not a petition results.
				nextPetition = Manager<TimeManager>.Instance.seconds + (0.5f + Random.value) * 60f;
				PetitionType bestType = null;
				OctScriptContext bestContext = null;
				var bestScore = 0f;
				foreach (PetitionType type in types)
				{
					var context = OctScriptContext.AllocateContext();
					context.SetValue("type", type);
					context.SetValue("kingdom", Manager<KingdomManager>.Instance.playerKingdom);
					context.SetValue("ruler", Manager<KingdomManager>.Instance.playerKingdom.ruler);
					// The draw score is jittered by a factor of 0.5 to 1.5. Priority is added only
					// when that product is positive. Example: ScoreDraw 1 with Random.value 0.3
					// gives 0.8, and priority 2 raises it to 2.8. Types with a zero draw score are
					// never picked, however high their priority.
					var drawScore = type.ScoreDraw(context) * (0.5f + Random.value);
					if (drawScore > 0f)
					{
						drawScore += type.priority;

						if (drawScore > bestScore)
						{
							bestType = type;
							if (bestContext != null) bestContext.Free();
							bestContext = context;
							bestScore = drawScore;
							continue;
						}
					}
					context.Free();
				}
				if (bestType != null)
				{
					succeeded = true;
					foreach (PetitionCasting casting in bestType.castings)
					{
						if (!casting.Cast(bestContext) && !casting.optional)
						{
							succeeded = false;
						}
					}

					if (succeeded && bestType.ScoreProc(bestContext) > 0f)
					{
						// The Petition is constructed without being stored here, unlike in
						// TryTriggerPetition.
						new Petition(bestType, bestContext);
						foreach (OctScriptOperation procOperation in bestType.procOperations)
						{
							if (procOperation != null)
							{
								procOperation.Execute(bestContext);
							}
						}
					}
					else
					{
						foreach (OctScriptOperation procFailedOperation in bestType.procFailedOperations)
						{
							if (procFailedOperation != null)
							{
								procFailedOperation.Execute(bestContext);
							}
						}
					}
					bestContext.Free();
				}
			}
		}
	}
}
