/*
 * Drives a character's relaxing behaviour: where to relax, how strongly the instinct competes,
 * what comfort it gives, and what to do on each execution. FindRelaxingSpot starts from the
 * character's stored relaxSpot, or its own tile if there is none, and scores each candidate with
 * the local EvaluateRelaxSpot, keeping only one that beats the best so far. Humanoids seeking
 * comfort also try seats near a usable fire pit or hearth, a seat in the best room and a seat near
 * themselves. Execute refreshes needComfort, which FindRelaxingSpot reads, and uses nextChange so
 * it tries new commands about once every 0.5 to 1 second.
 */
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public class RelaxInstinct : Instinct
{
	/// <summary>
	/// Execute may attempt a new command only after this time. The parameterless constructor sets
	/// it 0.5–1 s ahead, and Execute moves it 0.5–1 s forward each time it passes.
	/// </summary>
	TimeStamp nextChange;
	/// <summary>
	/// Set by Execute from the need's thresholds and cleared by Deactivate. FindRelaxingSpot ORs it
	/// into seekComfort, and Execute uses it to decide whether to look for food.
	/// </summary>
	bool needComfort;

	protected override string NeedName { get { return "Comfort"; } }

	/// <summary>
	/// Bounds of the RelaxCommand length that Execute picks uniformly. For example, Random.value
	/// 0.4 gives 5 + 0.4 * 5 = 7 seconds.
	/// </summary>
	float timeFrom = 5f;
	float timeTo = 10f;

	public RelaxInstinct()
	{
		this.nextChange = Manager<TimeManager>.Instance.seconds + 0.5f + Random.value * 0.5f;
	}

	public RelaxInstinct(OctSaveInitializer initializer) : base(initializer) { }

	/// <summary>
	/// seekComfort only has an effect for humanoids, where an active feast or needComfort also
	/// forces it on. Because every candidate must score strictly higher than the current spot, and
	/// every score includes a random base, the character usually keeps its spot unless a candidate
	/// is clearly better.
	/// </summary>
	public RelaxSpot FindRelaxingSpot(bool seekComfort = false)
	{
		Vector3 pos = this.instincts.character.pos;
		FeastMoment feast = this.instincts.character.GetMoment<FeastMoment>();

		Faction faction = this.instincts.character.faction;
		BelongingsFacet belongings = this.instincts.character.belongings;

		RoomActor inRoom = this.instincts.character.GetCell();
		TilePos nearTo = (TilePos)pos;

		// A character outside any room during a feast searches around the feast's room and
		// position instead of its own.
		if (inRoom == null && feast != null)
		{
			inRoom = feast.room;
			nearTo = feast.pos;
		}

		// Retain the current position if it's still good
		RelaxSpot spot = this.instincts.character.relaxSpot;
		if(spot == RelaxSpot.None) // If none, create one with current position and no useful sitting stuff.
		{
			spot = new RelaxSpot(this.instincts.character.tilePos);
		}

		// The current spot, or a new one on the character's tile, sets the score that every later
		// candidate must exceed. It gets the 0.25 bonus in EvaluateRelaxSpot only when it equals
		// the stored relaxSpot.
		float bestScore = EvaluateRelaxSpot(spot, true);

		if (this.instincts.character.type.genus == CharacterType.Genus.Humanoid)
		{
			seekComfort |= this.needComfort;
			seekComfort |= feast != null;

			if (seekComfort)
			{
				// seatScore captures these two variables, so they must be set before each call
				// that uses it: first around the chosen fire pit or hearth, then around the
				// character for the nearby seat search.
				RoomActor seatRoom = null;
				Vector3 seatRef = Vector3.zero;

				// Scores unreserved, reachable seats inside seatRoom (when it is set) that lie
				// under 10 units from seatRef, ignoring floor height. Seats owned by the
				// character's belongings score 1 + 1/(d+1); seats owned by the player faction
				// score 1/(d+1). For example, at 3 units these give 1.25 and 0.25.
				PropScorePred seatScore = delegate (PropActor prop)
				{
					if (prop.reservedBy != null) return 0f;

					if (seatRoom != null && !seatRoom.tileIndex.Contains(prop.tilePos))
					{
						return 0f;
					}

					if (prop is SeatQtrTilePropActor)
					{
						Vector3 pointOfInterest;
						if (!prop.GetPathingTargetPos(this.instincts.character, pos, out pointOfInterest)) return 0f;

						float magnitude = OctoberMath.DiffIgnoreFloorHeight(prop.pos, seatRef).magnitude;
						if (magnitude < 10f)
						{
							if (prop.belonging.owner == belongings)
							{
								return 1f + 1f / (magnitude + 1f);
							}
							else if (faction != null && prop.belonging.owner == Manager<FactionManager>.Instance.playerFaction.belongings)
							{
								return 1f / (magnitude + 1f);
							}
							else return 0f;
						}
					}
					return 0f;
				};

				// Chooses the best fire pit or hearth whose fuel burner is usable, limited to
				// inRoom when that is set. A hearth owned by the character's belongings scores 3 +
				// 1/(d+1), a fire pit owned by its faction 1 + 1/(d+1), and any other
				// faction-owned one 1/(d+1). So an own hearth 4 units away (3.2) beats an
				// own-faction fire pit at distance 0 (2).
				PropActor poi = Manager<PropManager>.Instance.HighestScoringPropByPred(delegate (PropActor prop)
				{
					if (inRoom != null && !inRoom.tileIndex.Contains(prop.tilePos)) return 0f;

					Vector3 pointOfInterest;
					if (!prop.GetPathingTargetPos(this.instincts.character, pos, out pointOfInterest)) return 0f;

					float magnitude = OctoberMath.DiffIgnoreFloorHeight(pointOfInterest, pos).magnitude;
					if (prop is FirePitPropActor)
					{
						FirePitPropActor firePit = (FirePitPropActor)prop;
						if (firePit.fuelBurner.IsUsable())
						{
							// Checks faction for null, as the seat scorer does.
							if (faction != null && prop.belonging.owner == faction.belongings)
							{
								return 1f + 1f / (magnitude + 1f);
							}
							else if (prop.belonging.OwningFaction() != null)
							{
								return 1f / (magnitude + 1f);
							}
						}
					}
					else if (prop is HearthPropActor)
					{
						HearthPropActor hearth = (HearthPropActor)prop;
						if (hearth.fuelBurner.IsUsable())
						{
							if (prop.belonging.owner == belongings)
							{
								return 3f + 1f / (magnitude + 1f);
							}
							else if (prop.belonging.OwningFaction() != null)
							{
								return 1f / (magnitude + 1f);
							}

						}
					}

					return 0f;
				}, PropState.Completed);

				if (poi != null)
				{
					// With no room here, seatScore does not limit seats by room.
					seatRoom = Manager<RoomManager>.Instance.GetRoomAt(poi.tilePos); //potentially null
					seatRef = poi.pos;

					// seatScore is now centred on the fire pit or hearth, so the seat found lies
					// within 10 units of it.
					SeatQtrTilePropActor closestSeat = Manager<PropManager>.Instance.HighestScoringPropByPred(seatScore, PropState.Completed) as SeatQtrTilePropActor;
					if (closestSeat != null)
					{
						var potSpot = new RelaxSpot(closestSeat, poi);
						float score = EvaluateRelaxSpot(potSpot);
						if (score > bestScore)
						{
							spot = potSpot;
							bestScore = score;
						}
					}
					else
					{
						// With no seat available, the code looks for a quarter tile more than one
						// tile from the point of interest. It searches the character's room first,
						// then the point of interest's room, and otherwise asks the pathing
						// manager for a navigable tile.
						RoomActor pointOfInterestRoom = seatRoom;
						QtrTilePos poiPos = (QtrTilePos)poi.tilePos;
						RoomActor nearRoom = null;
						if (inRoom != null)
						{
							nearRoom = inRoom;
						}
						else if (pointOfInterestRoom != null)
						{
							nearRoom = pointOfInterestRoom;
						}
						if (nearRoom != null)
						{
							QtrTilePos potSpot;
							if (nearRoom.FindSuitableQtrTile(delegate (QtrTilePos potQtr) { return ((TilePos)potQtr - poi.tilePos).magnitude > 1f; }, out potSpot))
							{
								var potRelaxSpot = new RelaxSpot(potSpot, seekComfort, poi);
								float score = EvaluateRelaxSpot(potRelaxSpot);
								if(score > bestScore)
								{
									spot = potRelaxSpot;
									bestScore = score;
								}
							}
						}
						else if (Manager<PathingManager>.Instance.FindSuitableNavQtrTile(instincts.character, (QtrTilePos)poi.tilePos, ref poiPos, BlockingQuery.Pathing, delegate (QtrTilePos potQtr) { return ((TilePos)potQtr - poi.tilePos).magnitude > 1f; }))
						{
							var potSpot = new RelaxSpot(poiPos, seekComfort, poi);
							float score = EvaluateRelaxSpot(potSpot);
							if (score > bestScore)
							{
								spot = potSpot;
								bestScore = score;
							}
						}
					}
				}

				//find a seat in the nicest room
				{
					// When the character is not in a room, it picks the best indoor owned room. A
					// rented room counts only if the character's belongings rent it. A
					// faction-owned room adds its RelaxPreference. A room owned by the character's
					// belongings scores 0.5–1.5 from randomness alone.
					RoomActor bestRoom = inRoom != null ? inRoom : Manager<RoomManager>.Instance.HighestScoringRoom(delegate (RoomActor potRoom) {
						if (potRoom.indoors && potRoom.belonging.owner != null)
						{
							if (potRoom.belonging.ForRentOrParentForRent())
							{
								if (potRoom.belonging.RenterOrParentRenter() == belongings)
								{
									return 0.5f + Random.value;
								}
								else return 0f; //do not use relaxing room if its not yours to use
							}
							else
							{
								if (potRoom.belonging.owner == potRoom.belonging.owner.Faction().belongings)
								{
									return potRoom.RelaxPreference() + 0.5f + Random.value;
								}
								else if (potRoom.belonging.owner == belongings)
								{
									return 0.5f + Random.value;
								}
							}
						}
						return 0f;
					});

					if (bestRoom != null)
					{
						seatRoom = bestRoom;
						// The room's first indexed tile becomes the reference point, so the
						// 10-unit seat limit is measured from it.
						seatRef = (Vector3)bestRoom.tileIndex.ElementAt(0);
						SeatQtrTilePropActor seat = null;
						// Uses the same scoring rules as seatScore, written out inline and centred
						// on the chosen room.
						seat = Manager<PropManager>.Instance.HighestScoringPropByPred(
							delegate (PropActor prop)
							{
								if (prop.reservedBy != null) return 0f;
								if (seatRoom != null && !seatRoom.tileIndex.Contains(prop.tilePos)) return 0f;
								if (prop is SeatQtrTilePropActor)
								{
									Vector3 pointOfInterest;
									if (!prop.GetPathingTargetPos(this.instincts.character, pos, out pointOfInterest)) return 0f;

									float magnitude = OctoberMath.DiffIgnoreFloorHeight(prop.pos, seatRef).magnitude;
									if (magnitude < 10f)
									{
										if (prop.belonging.owner == belongings)
										{
											return 1f + 1f / (magnitude + 1f);
										}
										else if (faction != null && prop.belonging.owner == Manager<FactionManager>.Instance.playerFaction.belongings)
										{
											return 1f / (magnitude + 1f);
										}
										else
											return 0f;
									}
								}
								return 0f;
							},
							PropState.Completed
						) as SeatQtrTilePropActor;

						if (seat != null)
						{
							var potSpot = new RelaxSpot(seat);
							float score = EvaluateRelaxSpot(potSpot);
							if (score > bestScore)
							{
								spot = potSpot;
								bestScore = score;
							}
						}
						else
						{
							QtrTilePos potSpot;
							// With no seat in the room, any quarter tile more than one tile from
							// nearTo is tried as a floor spot.
							if (bestRoom.FindSuitableQtrTile(delegate (QtrTilePos potQtr) { return ((TilePos)potQtr - nearTo).magnitude > 1f; }, out potSpot))
							{
								var potRelaxSpot = new RelaxSpot(potSpot, seekComfort);
								float score = EvaluateRelaxSpot(potRelaxSpot);
								if(score > bestScore)
								{
									spot = potRelaxSpot;
									bestScore = score;
								}
							}
						}
					}
				}

				//find a seat outdoors
				SeatQtrTilePropActor seatOutside = null;

				if (this.instincts.character.type.genus == CharacterType.Genus.Humanoid)
				{
					// Recentres seatScore on the character's position and current room, so this
					// finds the best seat within 10 units of the character.
					seatRoom = inRoom;
					seatRef = pos;
					seatOutside = Manager<PropManager>.Instance.HighestScoringPropByPred(
						seatScore,
						PropState.Completed
					) as SeatQtrTilePropActor;
				}
				if (seatOutside != null)
				{
					var potSpot = new RelaxSpot(seatOutside);
					float score = EvaluateRelaxSpot(potSpot);
					if (score > bestScore)
					{
						spot = potSpot;
						bestScore = score;
					}
				}
			}
		}

		// The fallback floor spot must be at least 0.5–5 tiles from nearTo, chosen at random. At a
		// feast the minimum is half the feast size, for example 4 for size 8. EvaluateRelaxSpot
		// still rejects anything farther than the full size from the feast.
		var dist = 0.5f + Random.value * 4.5f;

		if (feast != null)
		{
			dist = feast.Size() * 0.5f;
		}

		// If the room has no tile far enough away, inRoom is cleared so that the navigable-tile
		// search below runs instead.
		if (inRoom != null)
		{
			QtrTilePos potSpot;
			if (inRoom.FindSuitableQtrTile(delegate (QtrTilePos qtr) { return ((TilePos)qtr - nearTo).magnitude >= dist; }, out potSpot))
			{
				var potRelaxSpot = new RelaxSpot(potSpot, seekComfort);
				float score = EvaluateRelaxSpot(potRelaxSpot);
				if(score > bestScore)
				{
					spot = potRelaxSpot;
					bestScore = score;
				}
			}
			else
			{
				inRoom = null;
			}
		}

		if (inRoom == null)
		{
			QtrTilePos potPos = QtrTilePos.Invalid;
			if (Manager<PathingManager>.Instance.FindSuitableNavQtrTile(instincts.character, (QtrTilePos)nearTo, ref potPos, BlockingQuery.Pathing, delegate (QtrTilePos qtr) { return ((TilePos)qtr - nearTo).magnitude >= dist; }))
			{
				var potSpot = new RelaxSpot(potPos, seekComfort);
				float score = EvaluateRelaxSpot(potSpot);
				if(score > bestScore)
				{
					spot = potSpot;
					bestScore = score;
				}
			}
		}

		return spot;

		// Captures pos, feast, faction and seekComfort from the enclosing method. It returns 0 for
		// None, for spots outside the feast radius, for spots with a pending dig to Empty, for
		// spots holding a non-seat prop, and for spots where another character is relaxing.
		// Otherwise it adds bonuses to a random base. For example, a chair 5 units away when
		// seeking comfort in good weather scores base + 0.05 + 0.1 + 1.
		float EvaluateRelaxSpot(RelaxSpot candidate, bool current = false)
		{
			if (candidate == RelaxSpot.None) return 0f;

			float score = OctoberMath.DistributedRandom(0f, 0.5f, 2f);

			if (candidate == instincts.character.relaxSpot)
			{
				score += 0.25f;
			}
			Vector3 toSpot = OctoberMath.DiffIgnoreFloorHeight(candidate.qtr, pos);
			// Mathf.Lerp clamps its factor to 0..1, so this bonus falls from 0.1 at the character
			// to 0.05 at 5 units and is 0 from 10 units on.
			score += Mathf.Lerp(0.1f, 0f, toSpot.magnitude / 10f);

			if(feast != null)
			{
				Vector3 toFeast = OctoberMath.DiffIgnoreFloorHeight(candidate.qtr, feast.pos);

				// Spots farther from the feast than its size are rejected outright.
				if(toFeast.magnitude > feast.Size())
				{
					return 0f;
				}
			}

			if (seekComfort)
			{
				bool goodWeather = false;
				// Good weather means a temperature strictly between 15 and 25 with no active
				// weather events, and it gives +0.1 anywhere. Otherwise only indoor spots get the
				// +0.1.
				if(Manager<WeatherManager>.Instance.temperature > 15f && Manager<WeatherManager>.Instance.temperature < 25f)
				{
					if(Manager<WeatherManager>.Instance.events.Count == 0)
					{
						goodWeather = true;
						score += 0.1f;
					}
				}
				if(!goodWeather)
				{
					RoomActor checkRoom = Manager<RoomManager>.Instance.GetRoomAt(candidate.qtr);
					if(checkRoom != null && checkRoom.indoors)
					{
						score += 0.1f;
					}
				}
				// A seat adds a full point, which outweighs the nearness and weather bonuses
				// combined.
				if(candidate.seat != null)
				{
					score += 1f;
				}
				// A usable fire pit adds 0.5 if it is owned by the character's faction, otherwise
				// 0.25 if it is owned by a faction. A hearth owned by a faction adds 1 when its
				// burner is usable.
				if (candidate.poi is FirePitPropActor firePit)
				{
					if (firePit.fuelBurner.IsUsable())
					{
						if (faction != null && firePit.belonging.owner == faction.belongings)
						{
							score += 0.5f;
						}
						else if (firePit.belonging.owner.actor is Faction && firePit.fuelBurner.IsUsable())
						{
							score += 0.25f;
						}
					}
				}
				else if (candidate.poi is HearthPropActor hearth && hearth.belonging.owner.actor is Faction)
				{
					if (hearth.fuelBurner.IsUsable()) score += 1f;
				}
			}

			//Dig commands represent area where it will look like a complete floor
			if (Manager<PathingManager>.Instance.GetFloorProp(this.instincts.character, candidate.qtr, BlockingQuery.Movement) == null) {
				// With no floor prop, a dig command whose goal is Empty, at the spot or one step
				// down in Y, makes the spot score 0.
				DigTerrainCommand digCommand = Manager<TerrainManager>.Instance.GetDigCommand(candidate.qtr);
				if (digCommand != null && digCommand.goal == TerrainTileType.Empty)
				{
					return 0f;
				}
				DigTerrainCommand digCommandDown = Manager<TerrainManager>.Instance.GetDigCommand((TilePos)candidate.qtr + TilePos.StepYNeg);
				if (digCommandDown != null && digCommandDown.goal == TerrainTileType.Empty)
				{
					return 0f;
				}
			}

			{
				// Any placed, started or completed quarter-tile prop other than a seat blocks the
				// spot.
				QtrTilePropActor propAtSpot = Manager<PropManager>.Instance.QtrTilePropAt(candidate.qtr, PropState.PlacedStartedOrCompleted);
				{
					if (propAtSpot != null)
					{
						if (!(propAtSpot is SeatQtrTilePropActor))
						{
							return 0f;
						}
					}
				}
			}
			{
				// Another character already relaxing on this quarter tile blocks it, but the
				// character itself does not.
				var charAtSpot = Manager<CharacterManager>.Instance.CharacterRelaxingAt(candidate.qtr);
				{
					if (charAtSpot != null && charAtSpot != this.instincts.character)
					{
						return 0f;
					}
				}
			}

			return score;
		}
	}

	/// <summary>
	/// A feast or a "relax" schedule slot gives 0.75. A running micro SitDownCommand gives 0.3 so
	/// that sitting continues. Otherwise the baseline is 0.1.
	/// </summary>
	public override float Score()
	{
		if (this.instincts.character.GetMoment<FeastMoment>() != null) return 0.75f; //feast gathering

		string s = this.instincts.character.GetScheduleAt(-1);
		if (s == "relax") return 0.75f;

		if (this.instincts.character.commands.command is SitDownCommand && this.instincts.character.commands.micro) return 0.3f; //keep it going

		return 0.1f;
	}

	/// <summary>
	/// The comfort reason follows the stored relaxSpot: 15 for a chair, 10 for sitting and 5
	/// otherwise.
	/// </summary>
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

	public override void Deactivate()
	{
		this.needComfort = false;

		base.Deactivate();
	}

	public override void Execute()
	{
		base.Execute();

		var character = instincts.character;
		var facet = character.commands;

		bool flag = false;
		if (Manager<TimeManager>.Instance.seconds > this.nextChange)
		{
			this.nextChange = Manager<TimeManager>.Instance.seconds + 1f * (0.5f + Random.value * 0.5f);
			flag = true;
		}

		if (this.need != null)
		{
			if (!Manager<FactionManager>.Instance.IsPlayerFaction(this.instincts.character.faction))
			{
				// Characters outside the player faction want comfort once the need is at or below
				// exceededThreshold. Player characters use that threshold only at a feast or in a
				// "relax" slot, and unmetThreshold otherwise.
				this.needComfort = (this.need.value <= (float)need.type.exceededThreshold);
			}
			else
			{
				if (character.GetMoment<FeastMoment>() != null) //are at a feast
				{
					this.needComfort = (this.need.value <= (float)need.type.exceededThreshold); //always want to be comfortable at a feast
				}
				else if (character.GetScheduleAt(-1) == "relax")
				{
					this.needComfort = (this.need.value <= (float)need.type.exceededThreshold);
				}
				else this.needComfort = (this.need.value <= (float)need.type.unmetThreshold);
			}
		}

		// We're going out of our way to find a different relaxing spot, this might mean eating
		if (flag && this.need != null && this.needComfort && !(facet.command is EatCommand))
		{
			ItemPreds.Scope scope = new ItemPreds.Scope(instincts.character, instincts.character);
			// Food is taken from the character's own inventory first, then from the best item
			// actor in the world. Once an eat command is attempted, the flag is cleared so no
			// other command is tried this time.
			Item item = instincts.character.inventory.BestByItemScorePred(ItemPreds.FoodItemScorePred);
			if (item == null)
			{
				ItemActor itemActor = Manager<ItemManager>.Instance.BestActorByItemScorePred(ItemPreds.FoodItemScorePred);
				if (itemActor != null)
				{
					item = itemActor.item;
				}
			}

			if (item != null)
			{
				Command command = new EatCommand(character, item, NeedName);
				facet.AttemptExecute(command, false, false);

				flag = false;
			}
		}

		// Notice another person relaxing nearby - socialize
		if (flag && character.spokenTo != null && Manager<TimeManager>.Instance.seconds < character.lastSpoke + 7.5f && character.spokenTo.GetPathingTargetDistance(character) < 3f
			&& character.perception.GetLineOfSight(character.spokenTo))
		{
			// If the character spoke within the last 7.5 s to someone within 3 units and in sight,
			// it keeps talking to them. A SpeakToCommand aimed at someone else is cancelled and
			// replaced.
			var currentCommand = facet.command as SpeakToCommand;
			if (currentCommand != null && currentCommand.target != character.spokenTo)
			{
				currentCommand.Cancel();
				currentCommand = null;
			}

			if(currentCommand == null)
			{
				AttemptCommand(new SpeakToCommand(character, character.spokenTo, 5f + Random.value * 0.5f));
			}
			flag = false;
		}
		// Notice someone heard talking nearby - eavesdrop
		if (flag && character.heardFrom != null && Manager<TimeManager>.Instance.seconds < character.lastHeard + 5f && character.heardFrom.GetPathingTargetDistance(character) < 3f
			&& character.perception.GetLineOfSight(character.heardFrom))
		{
			var currentCommand = facet.command as SpeakToCommand;
			if (currentCommand != null && currentCommand.target != character.spokenTo)
			{
				currentCommand.Cancel();
				currentCommand = null;
			}

			if (currentCommand == null)
			{
				// The new conversation targets the character who was heard within the last 5 s.
				AttemptCommand(new SpeakToCommand(character, character.heardFrom, 5f + Random.value * 0.5f));
			}
			flag = false;
		}

		// A RelaxCommand of 5–10 s starts only when nothing earlier used the flag and no command
		// is running.
		if (flag && facet.command == null)
		{
			AttemptCommand(new RelaxCommand(character, this.timeFrom + Random.value * (this.timeTo - this.timeFrom)));
		}
	}
}
