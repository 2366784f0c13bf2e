/*
 * Builds the tooltip for a character's job. It shows the level and potential, coloured by opinion,
 * then the skill level with its stat modifiers and multipliers, then the opinion. Player-faction
 * characters also get a projected improvement rate up to level 20. InstanceTooltip sets character
 * and job, and Start reads them.
 */
using System;
using UnityEngine;

public class JobSkillTooltipWindowContents : UIWindowContents
{
	public Character character { get; private set; }
	public Job job { get; private set; }
	
	protected override void Start()
    {
		base.Start();
		
		// These defaults stay when there is no player kingdom, or when a known opinion lacks
		// diplomacy, in which case the colour still changes but the text stays "Unknown".
		Opinion.Strength opinion = Opinion.Strength.NoOpinion;
		string opinionText = "Unknown";
		
		if (Manager<KingdomManager>.Instance.playerKingdom != null)
		{
			// The ruler's own opinion is read directly; anyone else's comes from what the player
			// kingdom knows.
			if (Manager<KingdomManager>.Instance.playerKingdom.ruler == character.pawn)
			{
				opinion = character.pawn.GetOpinionStrength(job);
				opinionText = Opinion.ToString(opinion);
			}
			else if (Manager<KingdomManager>.Instance.playerKingdom.ruler != null)
			{
				Manager<KingdomManager>.Instance.playerKingdom.GetKnownJobOpinion(character.pawn, job.name, out opinion, out bool diplomacy);
				
				if (diplomacy)
				{
					opinionText = Opinion.ToString(opinion);
				}
			}
		}
		
		// preferenceColors is indexed by the Opinion.Strength value.
		Manager<UIManager>.Instance.AddLabel(window, job.name + ": " + job.GetLevelAndPotential(character)).SetFontColor(
			ManagerBehavior.Instance.preferenceColors[(int)opinion]).SetFontStyle(TMPro.FontStyles.Bold).SizeWidthToContent();
		
		if (job.levelBased)
		{
			Manager<UIManager>.Instance.AddLabel(window, "Character Level: " + character.level).SizeWidthToContent();
		}
		else
		{
			string attributeName = job.relevantAttribute;
			
			// The skill is named only when it differs from the job's own name.
			if (attributeName != job.name)
			{
				Manager<UIManager>.Instance.AddLabel(window, "Relevant Skill: " + attributeName).SizeWidthToContent();
			}
			
			Manager<UIManager>.Instance.AddLabel(window, "Skill Level: " + character.stats.GetStatRawValue(attributeName)).SizeWidthToContent();
			Manager<UIManager>.Instance.AddLabel(window, "Potential: " + Character.AttributePotentialToString(character.GetAttributePotentialByName(attributeName))).SizeWidthToContent();
			
			var stat = character.stats.GetStat(attributeName);
			
			if (stat.modifiers != null && stat.modifiers.Count > 0)
			{
				// Sorts the stat's own list in place, largest first, so the stat's list order
				// changes too; a modifier of zero gets the bad colour.
				stat.modifiers.Sort((a, b) => { return b.modifier.CompareTo(a.modifier); });
				
				foreach (var modifier in stat.modifiers)
				{
					Manager<UIManager>.Instance.AddLabel(window, modifier.ToString()).SetFontColor(modifier.modifier > 0 ? ManagerBehavior.Instance.goodUIColor : 
						ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
				}
			}
			
			if (stat.multipliers != null && stat.multipliers.Count > 0)
			{
				stat.multipliers.Sort((a, b) => { return b.multiplier.CompareTo(a.multiplier); });
				
				foreach (var modifier in stat.multipliers)
				{
					// Only multipliers above 1 count as good, so exactly 1 gets the bad colour.
					Manager<UIManager>.Instance.AddLabel(window, modifier.ToString()).SetFontColor(modifier.multiplier > 1 ? ManagerBehavior.Instance.goodUIColor :
						ManagerBehavior.Instance.badUIColor).SizeWidthToContent();
				}
			}
		}
		
		Manager<UIManager>.Instance.AddLabel(window, "Opinion: " + opinionText).SetFontColor(
			ManagerBehavior.Instance.preferenceColors[(int)opinion]).SizeWidthToContent();
		
		if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction) && job.relevantAttribute != null)
		{
			Manager<UIManager>.Instance.AddPadding(window).SetHeight(18f);
			
			Manager<UIManager>.Instance.AddLabel(window, "Improvement Rate").SetFontColor(
				ManagerBehavior.Instance.headerTextColor).SetFontStyle(TMPro.FontStyles.Bold).SetFontSize(16f)
				.SizeHeightToContent().SizeWidthToContent();
			
			// No projection at level 20 or above, or when the age-based XP rate is not positive.
			if (character.level < 20 && Character.AgeXPRate(character.age) > 0)
			{
				// Example: raw potential 4 gives (12 + 8) / 20 × 0.5 = 0.5, shown as 50%.
				float potentialRate = ((12f + character.GetAttributeRawPotential(job.relevantAttribute) * 2) / 20f) * 0.5f;
				int xp = Mathf.FloorToInt(character.AttributeExperience(job.relevantAttribute));
				int levelXP = character.ExperienceNeeded(character.level) / 2;
				// Capped at 1: 300 XP against a levelXP of 200 counts as 1, not 1.5.
				float xpRate = Mathf.Min((float)xp / (float)levelXP, 1f);
				
				Manager<UIManager>.Instance.AddLabel(window, "Potential: " + Mathf.RoundToInt(potentialRate * 100f) + "%");
				
				float xpPercentBonus = potentialRate * xpRate;
				
				Manager<UIManager>.Instance.AddLabel(window, "XP: " + Mathf.RoundToInt(xpPercentBonus * 100f) + "% " +
					"(" + xp + "/" + levelXP + " x " + Mathf.RoundToInt(potentialRate * 100f) + "%)").SizeWidthToContent();
				
				float statValue = character.stats.GetStatRawValue(job.relevantAttribute);
				float levelValue = statValue / (float)character.level;
				
				// Example: potentialRate 0.5 and xpRate 0.6 give 0.5 + 0.3 = 0.8, capped at 1.
				float expectedPercent = Mathf.Min(potentialRate + xpPercentBonus, 1f);
				
				Manager<UIManager>.Instance.AddLabel(window, "Total: " + Mathf.RoundToInt(expectedPercent * 100f) + "%");
				// From level 5 the higher of the rate and the average stat gain per level so far
				// is used. Example: stat 30 at level 10 gives levelValue 3; with rate 0.8 the
				// projection is 30 + 3 × 10 = 60.
				Manager<UIManager>.Instance.AddLabel(window, "At Lvl 20: " + Mathf.RoundToInt(statValue + Mathf.Max(expectedPercent, character.level >= 5 ? levelValue : 0) * (20 - character.level)));
			}
			else
			{
				Manager<UIManager>.Instance.AddLabel(window, "Peaked");
			}
		}
    }
	
	public static void InstanceTooltip(UIWindowBehavior popup, Character character, Job job)
	{
		// A null character returns without creating contents; job is not checked.
		if (character == null)
			return;
		
		var tooltip = popup.InstanceContents<JobSkillTooltipWindowContents>();
		
		tooltip.character = character;
		tooltip.job = job;
		
	}
}
