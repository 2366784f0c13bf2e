/*
 * Keeps a character sociable. Tick periodically picks a nearby perceived listener and a topic and
 * speaks, and it drains the Social stat over time. Execute walks the character toward a suitable
 * companion. If none is found, it sets cooldownUntil, which makes Score return 0 until that time
 * passes. Score compares the need with different thresholds depending on whether this is the
 * active instinct.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class SocializeInstinct : Instinct
{
	/// <summary>
	/// Zero means no cooldown. Execute sets it 30–90 s ahead, and Score resets it to zero once it
	/// has passed.
	/// </summary>
	TimeStamp cooldownUntil;
	/// <summary>
	/// The next time Tick considers speaking. It moves 2.5–5 s forward on each check and 7.5–15 s
	/// forward after a line is spoken.
	/// </summary>
	TimeStamp nextSpeechCheck;
	float nextSocialCheck;

	protected override string NeedName { get { return "Socialization"; } }

	public override void SetInstincts(InstinctCharacterFacet instincts)
	{
		base.SetInstincts(instincts);
		this.nextSpeechCheck = Manager<TimeManager>.Instance.seconds + 1f * (2.5f + Random.value * 2.5f);
	}

	public SocializeInstinct() { }

	public SocializeInstinct(OctSaveInitializer initializer) : base(initializer) { }

	/// <summary>
	/// Returns 0 during a cinematic camera, or when this character's pawn is the conversation's
	/// ruler or pawn. The need only counts when the character has no schedule slot.
	/// </summary>
	public override float Score()
	{
		if(!this.cooldownUntil.IsZero())
		{
			if(Manager<TimeManager>.Instance.seconds < this.cooldownUntil)
			{
				return 0f;
			}
			else
			{
				this.cooldownUntil = TimeStamp.Zero;
			}
		}

		if (Manager<CameraManager>.Instance.cinematic) return 0f;
		if (Manager<ConversationManager>.Instance.ruler == instincts.character.pawn) return 0f;
		if (Manager<ConversationManager>.Instance.pawn == instincts.character.pawn) return 0f;

		if(this.need != null)
		{
			if(instincts.character.GetScheduleAt(-1) == null)
			{
				if(instincts.instinct == this)
				{
					// While active, this returns 0.15 below unmetThreshold and 0.125 below its
					// negation. Otherwise it returns 0.15 below subceededThreshold and 0.125 below
					// unmetThreshold.
					if(this.need.value < this.need.type.unmetThreshold)
					{
						return 0.15f;
					}
					if (this.need.value < -this.need.type.unmetThreshold)
					{
						return 0.125f;
					}
				}
				else // This causes said social character to go off and do something else for a while
				{
					if(this.need.value < this.need.type.subceededThreshold)
					{
						return 0.15f;
					}
					if (this.need.value < this.need.type.unmetThreshold)
					{
						return 0.125f;
					}
				}
			}
		}

		return 0f;
	}

	public override NeedDeltaReason ComfortState()
	{
		if (this.instincts.character.relaxSpot.seat != null)
		{
			return new NeedDeltaReason("Sitting in a chair", 15f, 0f);
		}
		else if (this.instincts.character.relaxSpot.sit)
		{
			return new NeedDeltaReason("Sitting", 10f, 0f);
		}
		return new NeedDeltaReason("Relaxing", 5f, 0f);
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		// Periodically decide whether or not to speak to the nearest person
		if (Manager<TimeManager>.Instance.seconds > nextSpeechCheck)
		{
			this.nextSpeechCheck = Manager<TimeManager>.Instance.seconds + 1f * (2.5f + Random.value * 2.5f);

			// Speaking is considered only when both speaking and hearing happened more than 7.5 s
			// ago.
			if (!(Manager<TimeManager>.Instance.seconds > instincts.character.lastSpoke + 7.5f && Manager<TimeManager>.Instance.seconds > instincts.character.lastHeard + 7.5f))
			{
			}
			else
			{
				bool speak = true;

				if (instincts.character.HasVisibleLine())
				{
					speak = false;
				}
				else
					if (Manager<ConversationManager>.Instance.inSpeech)
				{
					speak = false;
				}
				else
					if (ManagerBehavior.Instance.isIntro)
				{
					speak = false;
				}
				else
					if (instincts.character.resting)
				{
					speak = false;
				}
				else
					if (instincts.character.downed)
				{
					speak = false;
				}
				else
					if (instincts.character.dead)
				{
					speak = false;
				}
				else
					if (Manager<ConversationManager>.Instance.speaker != null && Manager<ConversationManager>.Instance.speaker == instincts.character)
				{
					speak = false;
				}
				else
					if (Manager<ConversationManager>.Instance.pawn != null && Manager<ConversationManager>.Instance.pawn == instincts.character.pawn)
				{
					speak = false;
				}
				else
					if (Manager<ConversationManager>.Instance.ruler != null && Manager<ConversationManager>.Instance.ruler == instincts.character.pawn)
				{
					speak = false;
				}
				else
				{
					// With no blocking condition, the chance to speak is 25%. It becomes certain
					// when this instinct or exactly RelaxInstinct is the active one.
					speak = (Random.value <= 0.25f);

					if (instincts.instinct != null)
					{
						if (instincts.instinct == this)
							speak = true;
						else
							if (instincts.instinct.GetType() == typeof(RelaxInstinct))
							speak = true;
					}
				}

				if (speak)
				{
					Character potentialPartner = null;
					// The score starts at 5, but only targets within 3 units count, so the nearest
					// one wins, and heardFrom wins outright with score 0. Aggro above 25, a target
					// who spoke within 7.5 s, or a target in the current conversation ends the
					// search with no partner.
					var score = 5f;
					foreach (var perceived in instincts.character.perception.perceived)
					{
						var potTarget = perceived.of;
						if (potTarget != null)
						{
							if (perceived.GetAggro(true) > 25f)
							{
								potentialPartner = null;
								break;
							}

							if (potTarget.pawn != null)
							{
								Vector3 diff = potTarget.pos - instincts.character.pos;
								var distance = diff.magnitude;

								if (distance <= 3f && perceived.perception.GetLineOfSight(potTarget))
								{
									if (Manager<TimeManager>.Instance.seconds < potTarget.lastSpoke + 7.5f)
									{
										potentialPartner = null;
										break;
									}

									//if a character is already listening to information just skip this one (prevents queue jumping)
									if(Manager<ConversationManager>.Instance.ruler != null)
									{
										if (Manager<ConversationManager>.Instance.ruler == potTarget.pawn)
										{
											potentialPartner = null;
											break;
										}
										else if (Manager<ConversationManager>.Instance.pawn == potTarget.pawn)
										{
											potentialPartner = null;
											break;
										}
									}

									if (potTarget == instincts.character.heardFrom)
									{
										potentialPartner = potTarget;
										score = 0f;
									}
									else if (distance < score)
									{
										score = distance;
										potentialPartner = potTarget;
									}
								}
							}
						}
					}

					if(potentialPartner != null)
					{
						// A recently discussed topic scores 0. Each subject shared with
						// information heard or spoken in the last 30 s adds 5 to a base of 1, so
						// two shared subjects give 11.
						Information newInfo = instincts.character.pawn.ChooseTopic(potentialPartner.pawn, null, Pawn.LightTopics.Anything,
							delegate (Pawn infoSpeaker, Pawn infoListener, Information potInfo) {
								if (Manager<ConversationManager>.Instance.worldHistory.WasDiscussedRecently(potInfo)) return 0f;

								float modifier = 1f;

								if (instincts.character.heardInformation != null && Manager<TimeManager>.Instance.seconds < instincts.character.lastHeard + 30f)
								{
									potInfo.VisitSubjects(delegate (ISubject subject)
									{
										if(instincts.character.heardInformation.IncludesSubject(subject))
										{
											modifier += 5f;
										}
									});
								}
								if (instincts.character.spokenInformation != null && Manager<TimeManager>.Instance.seconds < instincts.character.lastSpoke + 30f)
								{
									potInfo.VisitSubjects(delegate (ISubject subject)
									{
										if (instincts.character.spokenInformation.IncludesSubject(subject))
										{
											modifier += 5f;
										}
									});
								}


								return modifier;
							});

						if(newInfo != null)
						{
							newInfo.Speak(instincts.character.pawn, potentialPartner.pawn, informNearby: true);
							// Speak to nearest person
							this.nextSpeechCheck = Manager<TimeManager>.Instance.seconds + 1f * (7.5f + Random.value * 7.5f);
						}
					}
				}
			}
		}

		// Drains Social by 25 per full game day, with no limits.
		instincts.character.stats.DeltaStat("Social", 25f * -(dt / TimeManager.SecondsPerDay), float.MinValue, float.MaxValue);
	}

	public override void Execute()
	{
		base.Execute();

		// Among on-map, observed, living, reachable characters with a pawn who are not fighting,
		// the nearest by pathing distance wins. Indoors, only characters in the same room count.
		// Characters without a pawn or party ignore anyone beyond 30. Humanoids add 0–10 to the
		// distance of non-humanoids. Non-humanoids add 2000 to humanoids, so they pick humanoids
		// only when nothing else qualifies.
		if (instincts.character.commands.command == null)
		{
			var targetScore = float.MaxValue;
			Character target = null;

			RoomActor cell = this.instincts.character.GetCell();

			// Find a nice character to socialize near
			Manager<CharacterManager>.Instance.VisitCharacters(delegate (Character potTarget)
			{
				if (potTarget.offMap) return;
				if (!potTarget.observed) return;
				if (potTarget.dead) return;

				if (this.instincts.character == potTarget) return;

				if (potTarget.pawn == null) return;

				if (cell != null && !cell.tileIndex.Contains(potTarget.tilePos)) return;

				if (potTarget.instincts.instinct is FightInstinct) return;

				if (!Manager<PathingManager>.Instance.IsWalkableAndReachable(instincts.character, potTarget.tilePos)) return;

				float distance = potTarget.GetPathingTargetDistance(this.instincts.character);

				if (this.instincts.character.pawn == null || this.instincts.character.pawn.party == null)
				{
					if (distance > 30f) return;
				}

				if (this.instincts.character.type.genus == CharacterType.Genus.Humanoid)
				{
					if (potTarget.type.genus != CharacterType.Genus.Humanoid)
					{
						distance += Random.value * 10f;
					}
				}
				else
				{
					if (potTarget.type.genus == CharacterType.Genus.Humanoid)
					{
						distance += 2000f;
					}
				}

				if (distance < targetScore)
				{
					targetScore = distance;
					target = potTarget;
				}
			});

			if (target != null)
			{
				// The range passed is 20 for characters without a pawn or party, and 0 otherwise.
				float range = 0f;
				if (instincts.character.pawn == null)
				{
					range = 20f;
				}
				else
				{
					if (instincts.character.pawn.party == null)
					{
						range = 20f;
					}
				}

				AttemptCommand(new SpeakToCommand(instincts.character, target, range));
			}
			else
			{
				// Finding no companion blocks Score for 30–90 s.
				this.cooldownUntil = Manager<TimeManager>.Instance.seconds + 1f * (60f * (0.5f + Random.value));
			}
		}
	}
}
