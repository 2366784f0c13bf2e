/*
 * Spawns an innkeeper pawn and sometimes extra recruits at the player kingdom's home, groups them
 * into a party on an important wander quest, and ends when the party's place is no longer home.
 */
using UnityEngine;

public class RecruitsMoment : Moment
{
    public Party party;

    public RecruitsMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        Pawn innkeeper = Manager<KingdomManager>.Instance.GeneratePawn(Manager<KingdomManager>.Instance.playerKingdom.ruler, 0.25f, Random.Range(7, 12), float.MaxValue);
        innkeeper.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
        party = new Party(innkeeper);
        // Cubing a uniform value skews it low. value^3 * 2 lies between 0 and 2, so once floored
        // it gives 1 only when Random.value is at least about 0.794, and 2 only when Random.value
        // is exactly 1.
        int recruits = OctoberMath.FloorToInt(0 + Mathf.Pow(Random.value, 3.0f) * 2.0f);
        for (int i = 0; i < recruits; i++)
        {
            Pawn recruit = Manager<KingdomManager>.Instance.GeneratePawn(Manager<KingdomManager>.Instance.playerKingdom.ruler, 0.25f, Random.Range(7, 12), float.MaxValue);
            party.AddMember(recruit);
            recruit.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
        }
        WanderQuest wander = new WanderQuest(party, Manager<KingdomManager>.Instance.playerKingdom.home);
        wander.SetImportant(true);
    }

    public RecruitsMoment(OctSaveInitializer initializer) : base(initializer)
    {
        
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Compared every Tick, so the moment ends on the first Tick after the party's place stops
        // being home.
        if (party.place != Manager<KingdomManager>.Instance.playerKingdom.home) End();
    }
}
