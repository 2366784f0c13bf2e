/*
 * Tracks one character's desire of a given WantType from creation until Destroy. The constructor
 * registers it with the owning CharacterWantsFacet, which ticks it. Each Tick calls Evaluate to
 * find belongings that meet the want, then moves the state among Active, Asked and Satisfied,
 * adding a notification on Ask and removing it on Satisfy. For non-permanent types, a satisfaction
 * value drains while the want is unsatisfied and is fed into an opinion modifier aimed at the
 * kingdom ruler.
 */
using System;
using System.Collections.Generic;

public class CharacterWant {
	public int prestige = 0;

	public CharacterWantsFacet wants { get; private set; }
	public WantType type { get; private set; }

	public TimeStamp ask { get; private set; }
	public float length { get; private set; }
	public TimeStamp expires { get; private set; }

	/// <summary>
	/// Satisfaction starts at 0. Activate lowers it by this cap (0.25) and Satisfy adds the cap
	/// back only while it is below zero, so one miss and one fulfilment take it 0 → -0.25 → 0,
	/// apart from Tick's drain.
	/// </summary>
	protected float satisfactionCap;
	protected float satisfaction;
	protected FeelingModifier opinionModifier { get; private set; }
	protected List<BelongingFacet> belongings { get; private set; } = new List<BelongingFacet>();
	/// <summary>
	/// Shared by every instance: SatisfiesWant fills it for one candidate, and Evaluate swaps it
	/// with belongings when that candidate wins, so no new list is allocated.
	/// </summary>
	private static List<BelongingFacet> belongingWorkspace = new List<BelongingFacet>();

	private void ClearOpinionModifier(FeelingModifier modifier) {
		this.opinionModifier = null;
	}

	public void ClearBelongings() {
		foreach (BelongingFacet belonging in this.belongings) {
			belonging.SetWant(null);
		}
	}
	
	// NOTE: existance depends on state.
	public Notification notification { get; private set; }
	
	public CharacterWantState state { get; private set; }
	
	public bool destroyed { get; private set; } = false;
	
	/// <summary>
	/// Releases the notification and the opinion modifier, then unregisters from the facet. Because
	/// RemoveWant edits the facet's list, loops that destroy wants run from the end of that list.
	/// </summary>
	public virtual void Destroy() {
		this.destroyed = true;

		if (this.notification != null) {
			this.notification.Destroy();
			this.notification = null;
		}

		if (this.opinionModifier != null) {
			this.opinionModifier.Destroy();
			this.opinionModifier = null;
		}

		// unregister from facet
		if (this.wants != null) {
			this.wants.RemoveWant(this);
		}
	}

	public CharacterWant(WantType type, CharacterWantsFacet wants, int prestige) {
		this.type = type;
		this.wants = wants;
		this.prestige = prestige;

		if (!type.permanent) {
			// 24*60 seconds is one in-game day, the same span as WantInterval; it is scaled by a
			// random factor from OctoberMath.DistributedRandom.
			this.length = 24 * 60 * OctoberMath.DistributedRandom(3f, 9f, 2f);
			if (prestige > 0) {
				// Prestige stretches the window in steps of 25: prestige 10 keeps a factor of 1,
				// while 60 gives Ceil(2.4) = 3 and so triples the length.
				this.length *= UnityEngine.Mathf.Ceil(prestige / 25f);
			}
			this.expires = Manager<TimeManager>.Instance.seconds + this.length;
		}
		this.ask = Manager<TimeManager>.Instance.seconds;
		this.satisfaction = 0.0f;
		this.satisfactionCap = 0.25f;
		wants.AddWant(this);
	}

	~CharacterWant() {
	}
	
	public CharacterWant(OctSaveInitializer initializer) {
	}

	// this is the single-line version used in the to-do list
	// possibly used in the toast as well
	public virtual string GetNotificationText() {
		if (this.prestige == 0) {
			return this.wants.character.GetName() + " wants a " + this.type.name;
		} else {
			return this.wants.character.GetName() + " wants a " + this.prestige + "p " + this.type.name;
		}
	}
	
	// result used in the toast popup.
	public virtual string GetToastName() {
		if (this.prestige == 0) {
			return this.type.GetShortName();
		} else {
			return this.prestige + "p " + this.type.GetShortName();
		}
	}
	
	// notification detail for use in the popup and archive
	public virtual string GetNotificationDetails() {
		if (this.type.description != null) {
			return UIManager.CharacterLink(this.wants.character) + " would like " + this.type.description.Replace("%1", this.prestige.ToString()) + ".";
		} else {
			return UIManager.CharacterLink(this.wants.character) + " would like a " + this.type.name;
		}
	}
	
	/// <summary>
	/// Reached from Satisfied when Evaluate no longer finds a match. Moving ask 60 seconds ahead
	/// makes Tick wait that long before it asks again.
	/// </summary>
	public void Activate() {
		this.state = CharacterWantState.Active;
		if (!this.type.permanent) {
			this.satisfaction -= this.satisfactionCap;
			this.UpdateOpinionModifier();
		}
		this.ask = Manager<TimeManager>.Instance.seconds + 1 * 60;
	}

	public void NotificationClicked(Notification notification) {
		Manager<TipsManager>.Instance.PerformedAction("Oct.Tips.Wants.Investigate");
	}

	public void Ask() {
		this.state = CharacterWantState.Asked;
		this.notification = this.type.GenerateNotification(this);
		this.notification.AddOnClick(this.NotificationClicked);
	}
		
	/// <summary>
	/// A toast and a celebration happen only if a notification exists, which means the want had
	/// been asked; permanent types skip the toast.
	/// </summary>
	public void Satisfy() {
		this.state = CharacterWantState.Satisfied;
		this.ask = TimeStamp.Zero;
		if (!this.type.permanent) {
			if (this.satisfaction < 0.0f) {
				this.satisfaction += this.satisfactionCap;
			}
			this.UpdateOpinionModifier();
		}
		
		if (this.notification != null) {
			if (false == this.type.permanent) {
				Manager<ToastManager>.Instance.QueueToast(this.wants.character.GetName() + "'s " + this.GetToastName() + " want satisfied!", ToastStinger.Positive);
			}
			this.wants.character.Celebrate();
			this.notification.Destroy();
			this.notification = null;
		}
	}
	
	public void Expire() {
		WantInformation want = new WantInformation(this.wants.character.pawn, this.type, this.satisfaction);
		this.Destroy();
	}

	/// <summary>
	/// Picks the lowest-valued belonging that has no want, has enough prestige and is accepted by
	/// SatisfiesWant, then claims its gathered belongings. The facet sorts wants by ascending
	/// prestige and clears claims first, so cheaper wants get first pick.
	/// </summary>
	public virtual bool Evaluate() {
		BelongingFacet bestBelonging = null;
		this.wants.character.belongings.VisitBelongings((BelongingFacet belonging) => {
			if (belonging.want == null && belonging.GetTotalPrestige() >= this.prestige && this.SatisfiesWant(belonging, belongingWorkspace)) {
				if (bestBelonging == null || belonging.GetValue() < bestBelonging.GetValue()) {
					bestBelonging = belonging;

					// The winner's filled list becomes belongings, and the old list is emptied for
					// reuse.
					List<BelongingFacet> temp = this.belongings;
					this.belongings = belongingWorkspace;
					belongingWorkspace = temp;
					belongingWorkspace.Clear();
				} else {
					belongingWorkspace.Clear();
				}
			}
		});
		
		if (bestBelonging != null) {
			foreach (BelongingFacet belonging in this.belongings) {
				belonging.SetWant(this);
			}
			return true;
		}

		return false;
	}
	
	protected virtual bool SatisfiesWant(BelongingFacet belonging, List<BelongingFacet> belongings) {
		return this.type.SatisfiesWant(belonging, belongings);
	}
	
	private void UpdateOpinionModifier() {
		if (this.opinionModifier == null) {
			this.opinionModifier = this.wants.character.pawn.AddOpinionModifierToSubject(this.wants.character.faction.kingdom.ruler);
			this.opinionModifier.SetReason(Information.NameVariant(this.wants.character.pawn, null, this.wants.character.faction.kingdom.ruler, "My", null, "{subject}'s", null) + " handling of my " + this.GetToastName() + " want");
			this.opinionModifier.AddOnDestroy(this.ClearOpinionModifier);
		}
		this.opinionModifier.Update(this.satisfaction);
	}
	
	public virtual void Tick(float dt) {
		if (this.Evaluate()) {
			// if it checks at the right moment it can clean itself up.
			switch (this.state) {
			case CharacterWantState.Satisfied:
				break;
			// satisfy ourselves unless already satisfied
			default:
				this.Satisfy();
				break;
			}
		} else {
			switch (this.state) {
			case CharacterWantState.Active:
				// having to do with the player's toast.
				// this is added only when active, and removed when asked or satisfied.
				if (Manager<TimeManager>.Instance.seconds > this.ask) {
					this.Ask();
				}
				break;
			// no longer satisfied, so become active again.
			case CharacterWantState.Satisfied:
				this.Activate();
				break;
			// was asked already so we just wait until satisfied.
			default:
				break;
			}
		}
		
		if (!this.type.permanent) {
			// If the ruler has changed, the old modifier is destroyed. Once the field reads null,
			// satisfaction resets to 0 and a modifier toward the current ruler is built.
			if (this.opinionModifier != null && this.opinionModifier.feeling.subject != this.wants.character.faction.kingdom.ruler) {
				this.opinionModifier.Destroy();
			}
			
			if (this.opinionModifier == null) {
				this.satisfaction = 0;
				this.UpdateOpinionModifier();
			}
				
			// NOTE: we only lose satisfaction when not satisfied so
			// it will stay sticky at its base value.
			if (this.state != CharacterWantState.Satisfied) {
				// Draining 0.25*dt/length each tick takes off 0.25 over one full length; for
				// example, with length 4320 a 60-second tick removes about 0.0035.
				this.satisfaction -= 0.25f*dt/this.length;
				this.UpdateOpinionModifier();
			}
		}
	}
}
