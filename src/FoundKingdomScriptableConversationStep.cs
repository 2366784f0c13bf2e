/*
 * Founds the player's kingdom when a conversation enters this step. It reads a ruler pawn and a
 * party from the context, places each party member near a navigable spot found from the map
 * origin, hands out starting supplies, and then builds a kingdom around the ruler with
 * introductory information. If either value is missing it only advances, and the new kingdom is
 * stored in the context for later steps.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class FoundKingdomScriptableConversationStep : ScriptableConversationStep
{
	public string ruler = "ruler";
	public string party = "party";
	public string rival = "rival.kingdom";
	/// <summary>
	/// Context keys whose pawns join the new kingdom as nobles; a key that does not resolve to a
	/// pawn is skipped.
	/// </summary>
	public List<string> vassals = new List<string>();

	public FoundKingdomScriptableConversationStep(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override void Enter(ScriptableConversationInstance instance)
	{
		base.Enter(instance);
		Pawn rulerValue;
		if((rulerValue = instance.context.GetValue(ruler) as Pawn) != null)
		{
			Party partyValue;
			if((partyValue = instance.context.GetValue(party) as Party) != null)
			{
				Manager<KingdomManager>.Instance.places[0].SetPlaying(true);

				TilePos homeSite = new TilePos(0, 0, 0);
				// If no navigable spot is found, no member is placed, but supplies and founding
				// still happen.
				if(Manager<PathingManager>.Instance.ClosestNavSpot(null, homeSite, ref homeSite, BlockingQuery.Pathing, true, false, null, 10000))
				{
					foreach(Pawn pawn in partyValue.members)
					{
						UnityEngine.Profiling.Profiler.BeginSample("placement");

						TilePos pawnSpot = homeSite;
						// Every member starts from the same home site and moves to its own nearest
						// walkable tile. Placement is tried with 3, then 0, then 256, stopping at
						// the first success, and Observed runs only after a success.
						if(Manager<TerrainManager>.Instance.ClosestWalkable(pawnSpot, ref pawnSpot))
						{
							if(pawn.character.TryPlaceOnMap(pawnSpot, 3f))
							{
								pawn.character.Observed();
							}
							else if(pawn.character.TryPlaceOnMap(pawnSpot, 0f))
							{
								pawn.character.Observed();
							}
							else if(pawn.character.TryPlaceOnMap(pawnSpot, 256f))
							{
								pawn.character.Observed();
							}
						}

						UnityEngine.Profiling.Profiler.EndSample();
					}
				}

				// These calls run before RemoveMember below, so if the ruler is in the party, the
				// ruler is still counted when shares are split.
				StackItems(Manager<ItemManager>.Instance.GetItemType("Travel Meals"), 18);
				StackItems(Manager<ItemManager>.Instance.GetItemType("Cotton"), 48);
				StackItems(Manager<ItemManager>.Instance.GetItemType("Corn Seeds"), 8);

				rulerValue.beh.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
				partyValue.RemoveMember(rulerValue, true);

				//Establish the Kingdom, making the player character its ruler.
				Kingdom kingdom = new Kingdom(partyValue.place, rulerValue, true);
				kingdom.SetNamed(false);

				Manager<KingdomManager>.Instance.Log("Kingdoms", kingdom.ruler.GetLogName() + ": founded " + kingdom.GetLogName() + " at " + kingdom.home.GetLogName());

				foreach(string vassalKey in vassals)
				{
					Pawn vassalPawn;
					if((vassalPawn = instance.context.GetValue(vassalKey) as Pawn) != null)
					{
						kingdom.Meet(vassalPawn);
						vassalPawn.Transfer(PawnTransferReason.Joined, kingdom, PawnTitleType.Noble);
						vassalPawn.VisitInformation(kingdom.AddInformation);
					}
				}

				Pawn dissenterValue;
				// The dissenter is read by a fixed key, not by a configurable field.
				dissenterValue = instance.context.GetValue<Pawn>("dissenter");
				dissenterValue.MarkImportant();
				kingdom.Meet(dissenterValue);
				new MoralInteractionInformation(kingdom.ruler, dissenterValue, Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Intro.TookCrown"));

				// This loop runs after the vassal transfers, so it covers whatever members the
				// kingdom holds once they have joined.
				foreach(Pawn member in kingdom.members)
				{
					new NewBeginningInformation(member);
				}

				Manager<KingdomManager>.Instance.ClearPlayerParty();
				Manager<ItemManager>.Instance.LandAll(false);

				// Later steps can read the founded kingdom under this key.
				instance.context.SetValue("kingdom", kingdom);

				// Each member gets its own stack, and types that are not stacked give nothing. A
				// share is round(r * count / members), with r drawn from DistributedRandom(0.5,
				// 1.5), so 18 Travel Meals split over 3 members give each member between 3 and 9.
				void StackItems(IItemType type, int count)
				{
					if(type is StackedItemType)
					{
						for(int m = 0; m < partyValue.members.Count; m++)
						{
							StackedItem stack = type.NewItem() as StackedItem;
							stack.AddInstances(Mathf.RoundToInt(OctoberMath.DistributedRandom(0.5f, 1.5f) * count / partyValue.members.Count), 1f);
							stack.SetInInventory(partyValue.members[m].character.inventory);
						}
					}
				}
			}
		}

		// This call is reached even when the ruler or party is missing, so the conversation always
		// moves on.
		instance.Progress();
	}
}
