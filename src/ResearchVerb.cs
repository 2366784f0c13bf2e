/*
 * Works on a research entry, optionally facing a station: while assigned the character is
 * registered with ResearchManager and shows a progress bar. On each rolled interval a successful
 * skill check advances the pawn's progress for the entry and updates the bar; a failed check only
 * awards experience. It completes once the entry is unlocked, and Unassigned hides the bar and
 * removes the registration.
 */
using UnityEngine;

public class ResearchVerb : Verb {

	private ResearchEntry entry;
	private Actor at;
	private TimeStamp timeToProgress;
 
    public ResearchVerb(ResearchEntry entry, Actor at) {
		this.entry = entry;
		this.at = at;
	}

	public ResearchVerb(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void Assigned(Verb previousVerb) {
		base.Assigned(previousVerb);
		executor.character.inventory.StowAll();
		executor.character.animations.PlayAnimation("Armature|Research");
		// RollRate yields the game time of the next research attempt.
		timeToProgress = RollRate(entry.skill, 1f, true);
		Manager<ResearchManager>.Instance.AddResearcher(executor.character);
		// Runs after this character is added as a researcher.
		Manager<ResearchManager>.Instance.MaybePushResearchPetition();
		if (at != null) executor.character.SetForward((at.pos - executor.actor.pos).normalized);
		if (executor.character.charBeh != null) {
			executor.character.charBeh.ShowProgress();
			executor.character.charBeh.SetProgress(executor.character.pawn.ResearchProgress(entry));
		}
    }

	protected override void Unassigned(VerbCharacterFacet from, Verb nextVerb) {
		if (from.character.behavior != null) from.character.charBeh.HideProgress();
		Manager<ResearchManager>.Instance.RemoveResearcher(from.character);
        base.Unassigned(from, nextVerb);
	}

    public override void Tick(float dt) {
        base.Tick(dt);
        // Checked before any progress so a finished entry completes without another roll.
        if (executor.character.pawn.ResearchUnlocked(entry)) {
			Complete();
			return;
		}
		string skill = entry.skill;
		if (Manager<TimeManager>.Instance.seconds >= timeToProgress){
			// The next attempt is scheduled before rolling, so success and failure both wait a
			// full interval.
			timeToProgress = RollRate(entry.skill, 1f, true);
			if (executor.character.SuccessRoll(skill, 0.5f, 1f)) {
				// Progress added is a distributed roll of the entry's skill.
				executor.character.pawn.ProgressResearch(entry, executor.character.DistributedRoll(entry.skill, 1f));
				if (executor.character.charBeh != null) executor.character.charBeh.SetProgress(executor.character.pawn.ResearchProgress(entry));
				executor.character.AwardExperience(skill, 2f);
			} else {
				executor.character.AwardExperience(skill, 3.3333333f);
			}
		}
    }
}
