/*
 * Castings fill named values in a petition's script context, and each Cast reports whether it
 * succeeded. The petitioner casting picks the best-scoring eligible pawn present at the kingdom's
 * home. The foliage casting gathers the most mature plants of one category near home. The
 * structure, rival and demigod castings store a single value. Petition.Tick calls Cast again each
 * tick only for castings marked recast.
 */
using System.Collections.Generic;
using System.Linq;

public abstract class PetitionCasting : OctDatGlobal {

	public bool optional;

	/// <summary>
	/// When false, the petitioner and foliage castings return success straight away if their value
	/// is already set.
	/// </summary>
	public bool recast;

	public OctScriptOperation operation;

	public abstract bool Cast(OctScriptContext context);

	public PetitionCasting(OctDatGlobalInitializer initializer)
	: base(initializer) { }
	
}

public class PetitionerPetitionCasting : PetitionCasting {

	public string job;

	public bool sameKingdom;

	public bool excludeRuler;

	public bool excludeSerfs;

	public bool excludePrisoners = true;

	public PetitionerPetitionCasting(OctDatGlobalInitializer initializer)
	: base(initializer) { }

	public override bool Cast(OctScriptContext context) {
		if (!recast && context.GetValue("petitioner") != null) {
			return true;
		}
		if (!(context.GetValue("kingdom") is Kingdom kingdom)) {
			return false;
		}
		Job requiredJob = Manager<CommandManager>.Instance.GetJob(job);
		if (requiredJob == null) {
			return false;
		}
		Pawn bestPawn = null;
		float bestScore = float.MinValue;
		foreach (Pawn pawn in kingdom.home.present) {
			if (!pawn.character.offMap && !pawn.character.downed && !pawn.character.resting) {
				if (!sameKingdom || pawn.title.kingdom == kingdom) {
					if (!excludeRuler || pawn != kingdom.ruler) {
						if ((!excludePrisoners || pawn.title.type != PawnTitleType.Prisoner) && (!excludeSerfs || pawn.title.type != PawnTitleType.Serf)) {
							// The score is the job level plus 50 minus the job's priority index
							// plus opinion: level 3 at index 2 gives 51 before opinion.
							float score = requiredJob.GetLevel(pawn.character);
							int jobIndex = pawn.character.commands.JobIndex(requiredJob);
							if (jobIndex >= 0) {
								score += 50 - jobIndex;
							}
							score += pawn.GetOpinionValue(requiredJob);
							// Strict comparison means the first pawn reached wins a tie.
							if (score > bestScore) {
								bestPawn = pawn;
								bestScore = score;
							}
						}
					}
				}
			}
		}
		if (bestPawn != null) {
			context.SetValue("petitioner", bestPawn);
			return true;
		}
		return false;
	}
}

public class FoliagePetitionCasting : PetitionCasting {

	public string category;

	public string key;

	public int count;

	public FoliagePetitionCasting(OctDatGlobalInitializer initializer)
	: base(initializer) { }

	public override bool Cast(OctScriptContext context) {
		if (!recast && context.GetValue(key) != null) {
			return true;
		}
		TilePos pos = Manager<ZoneManager>.Instance.SpotNearHome(null, null, false, 3, 5);
		List<Foliage> bestFoliage = new List<Foliage>();
		Manager<FoliageManager>.Instance.VisitFoliage(pos, delegate (Foliage foliage) {
			if (foliage.type.category == category) {
				// The list stays sorted by maturity, most mature first, so its last slot is always
				// the weakest one to replace.
				if (bestFoliage.Count < count) {
					bestFoliage.Add(foliage);
					bestFoliage.Sort(delegate (Foliage a, Foliage b) {
						return b.maturity.CompareTo(a.maturity);
					});
				} else {
					if (foliage.maturity > bestFoliage[count - 1].maturity) {
						bestFoliage[count - 1] = foliage;
						bestFoliage.Sort(delegate (Foliage a, Foliage b) {
							return b.maturity.CompareTo(a.maturity);
						});
					}
				}
			}
		}, 10f);
		// Fails unless exactly count plants were found; fewer within range leaves the key unset.
		if (bestFoliage.Count == count) {
			context.SetValue(key, bestFoliage);
			return true;
		}
		return false;
	}
}

public class StructurePetitionCasting : PetitionCasting {

	public int dimensions;

	public string key = "structure";

	public StructurePetitionCasting (OctDatGlobalInitializer initializer)
	: base(initializer) { }

	public override bool Cast(OctScriptContext context) {
		PropStructure structure = Manager<PropManager>.Instance.CastStructure(dimensions);
		// The structure is stored even when its score is zero or less and the cast reports
		// failure.
		context.SetValue(key, structure);
		if (structure.score > 0f) {
			return true;
		}
		return false;
	}
}

public class RivalPetitionCasting : PetitionCasting {

	public string key = "rival";

	public RivalPetitionCasting(OctDatGlobalInitializer initializer)
	: base(initializer) { }

	public override bool Cast(OctScriptContext context) {
		if (Manager<KingdomManager>.Instance.playerRival is Kingdom rival) {
			context.SetValue(key, rival);
			return true;
		} else {
			return false;
		}
	}
}

public class DemigodPetitionCasting : PetitionCasting {

	public Demigod demigod;

	public string key;

	public DemigodPetitionCasting(OctDatGlobalInitializer initializer)
	: base(initializer) { }

	public override bool Cast(OctScriptContext context) {
		context.SetValue(key, demigod);
		return true;
	}
}
