/*
 * Builds a herd of one randomly chosen animal type at the player kingdom's home and gives the
 * party a WanderQuest there. Tick ends the moment once the party is anywhere but that home. Ended
 * destroys the members if the party has lost its leader.
 */
using UnityEngine;
using Pathfinding;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

public class AnimalVisitorsMoment : Moment
{
    public Party party;

    public AnimalVisitorsMoment(MomentType type, OctScriptContext context) : base(type, context)
    {
        CharacterType animalType = null;
        float totalChance = 0f;
        // Each animal type is counted in turn, and the k-th replaces the pick with probability
        // 1/k, so every animal type is equally likely. With no animal types, animalType stays
        // null.
        Manager<CharacterManager>.Instance.VisitCharacterTypes(
                delegate(CharacterType potType) {
                    if (potType.genus == CharacterType.Genus.Animal) {
                        totalChance += 1f;
                        if (Random.value*totalChance <= 1f) {
                            animalType = potType;
                        }
                    }
                });
        Pawn visitor = new Pawn(animalType, 1);
        visitor.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
        party = new Party(visitor);
        // Cubing Random.value skews the size low: 0 gives 2, 0.5 gives 2+0.125*9 = 3.125, floored
        // to 3, and 1 gives 11. With the leader, the herd has 3 to 12 pawns.
        int size = OctoberMath.FloorToInt(2+Mathf.Pow(Random.value,3)*9);
        for (int i = 0; i < size; i++) {
            Pawn member = new Pawn(animalType, 1);
            party.AddMember(member);
            member.SetPosition(Manager<KingdomManager>.Instance.playerKingdom.home.pos);
        }
        new WanderQuest(party, Manager<KingdomManager>.Instance.playerKingdom.home);
    }

    public AnimalVisitorsMoment(OctSaveInitializer initializer) : base(initializer)
    {
    }

    protected override void Ended()
    {
        // Only a leaderless party has its remaining members destroyed here; a party that still has
        // a leader is left as it is.
        if (party.leader == null) {
            for (int i = party.members.Count-1; i >= 0; i--) {
                party.members[i].Destroy();
            }
        }
        base.Ended();
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        // Leaving the home for any other place finishes the moment on the next tick.
        if (party.place != Manager<KingdomManager>.Instance.playerKingdom.home) {
            End();
        }
    }
}
