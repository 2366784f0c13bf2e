/*
 * Brings the local mage to the player's home as a participant, generating one first if there is
 * none, and skips its MomentQuest party straight to home. On discovery, it sets a departure time
 * unless the mage is helping with another moment, and for orderable types it makes the mage
 * controllable and the participants orderable. Tick raises the discovered petition and tracks the
 * moment being helped. Once leaveAfter passes, it sends the party away, optionally through a leave
 * petition, and revokes ally control. The type draws a score of 0 while the mage already has a
 * party.
 */
using UnityEngine;

public class MagicianMomentType : MomentType
{
	public PetitionType discoveredPetition;
	public PetitionType leavePetition;
	public bool orderable;

	public MagicianMomentType(OctDatGlobalInitializer initializer) : base(initializer) {}

	public override float ScoreDraw(OctScriptContext context, float defaultValue)
	{
		if (Manager<KingdomManager>.Instance.localMage != null)
			 if (Manager<KingdomManager>.Instance.localMage.party != null)
				 return 0;
		
		return base.ScoreDraw(context, defaultValue);
	}
}

public class MagicianMoment : Moment
{
	public MagicianMomentType magicianType => type as MagicianMomentType;
	
	public Petition discoveredPetition { get; private set; }
	public Petition leavePetition { get; private set; }

	public TimeStamp leaveAfter { get; private set; }
	
	public Moment helpingWith { get; private set; }

	public void SetHelpingWith(Moment helpingWith) => this.helpingWith = helpingWith;

	public bool permanentHelp { get; private set; }
	
	public void SetPermanentHelp(bool permanentHelp) => this.permanentHelp = permanentHelp;
	
	public MagicianMoment(MomentType type, OctScriptContext context) : base(type, context)
	{
		if (Manager<KingdomManager>.Instance.localMage == null)
		{
			// The participant step below reads localMage again, after BecomeMage has run on the
			// new pawn.
			Pawn magician = Manager<KingdomManager>.Instance.GeneratePawn(null, 0, 250, 0);
			magician.BecomeMage();
		}
		
		AddParticipant(Manager<KingdomManager>.Instance.localMage.character);
		
		// These values are placed in the context for the petitions' scripts.
		context.SetValue("localMageCollective", Manager<KingdomManager>.Instance.localMageCollectivePlural);
		context.SetValue("kontra", Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player").Instance());
		context.SetValue("demonkin", Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Demonkin.Demonier").Instance());
		
		Party party = new Party(Manager<KingdomManager>.Instance.localMage);
		new MomentQuest(party, this);
		party.GoTo(Manager<KingdomManager>.Instance.playerKingdom.home);
		party.SkipToDestination();
	}

	public MagicianMoment(OctSaveInitializer initializer) : base(initializer)
	{
	}

	protected override void Discovered()
	{
		base.Discovered();

		if (helpingWith == null)
		{
			// Set only if still zero, to 0.5 to 1.5 days ahead, so rediscovery does not push the
			// departure back.
			if (leaveAfter.IsZero())
				leaveAfter = Manager<TimeManager>.Instance.seconds + TimeManager.SecondsPerDay * OctoberMath.DistributedRandom(0.5f, 1.5f, 2);
		}
		
		if (magicianType.orderable)
		{
			Manager<KingdomManager>.Instance.localMage.character.SetControllableAlly(true);
			foreach (Character character in participants)
				character.SetOrderableAlly(true);
		}
	}

	protected override void Ended()
	{
		// Disbanding the mage's party also means Tick would end the moment if it were still
		// running.
		Manager<KingdomManager>.Instance.localMage?.party?.Disband();
		
		SetHelpingWith(null);
		
		base.Ended();
	}

	public override void Tick(float dt)
	{
		base.Tick(dt);

		if (Manager<KingdomManager>.Instance.localMage == null)
		{
			End();
			return;
		}

		if (Manager<KingdomManager>.Instance.localMage.party == null)
		{
			End();
			return;
		}

		if (discovered)
		{
			if (magicianType.discoveredPetition != null)
				if (discoveredPetition == null)
					discoveredPetition = Manager<PetitionManager>.Instance.TryTriggerPetition(magicianType.discoveredPetition, Manager<KingdomManager>.Instance.localMage, context);
			
			bool momentToHelp = false;
			
			// With no moment to help, departure is allowed only once the discovered petition
			// exists.
			if (helpingWith == null)
				momentToHelp = discoveredPetition != null;
			else
			{
				// When the helped moment ends, the mage stays 120 more seconds and loses ally
				// control at once. Departure is checked again from the next tick.
				if (helpingWith.ended)
				{
					SetHelpingWith(null);
					leaveAfter = Manager<TimeManager>.Instance.seconds + 120f;
					momentToHelp = false;
					
					if (magicianType.orderable)
						foreach (Character character in participants)
						{
							character.SetControllableAlly(false);
							character.SetOrderableAlly(false);
						}
				}
			}

			if (momentToHelp)
			{
				if (!leaveAfter.IsZero())
					if (Manager<TimeManager>.Instance.seconds >= leaveAfter)
					{
						// A party with no place cannot leave, so the moment simply ends.
						if (Manager<KingdomManager>.Instance.localMage.party.place == null)
							End();
						else
						{
							if (Manager<KingdomManager>.Instance.localMage.party.leaving == false)
							{
								bool leave = false;
								// With a leave petition type, the party leaves only once that
								// petition triggers, and a failed trigger is retried on the next
								// tick. Without one, the party leaves at once.
								if (magicianType.leavePetition != null)
								{
									if (Manager<KingdomManager>.Instance.localMage.party.leaving == false)
										if (Manager<PetitionManager>.Instance.TryTriggerPetition(magicianType.leavePetition, Manager<KingdomManager>.Instance.localMage, context) != null)
											leave = true;
								}
								else
									leave = true;
								
								if (leave)
								{
									if (magicianType.orderable)
										foreach (Character character in participants)
										{
											character.SetControllableAlly(false);
											character.SetOrderableAlly(false);
										}
									
									Manager<KingdomManager>.Instance.localMage.party.Leave();
								}
							}
						}
					}
			}
		}
	}
}
