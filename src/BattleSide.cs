/// <summary>
/// Identifies one side of a battle as either a faction or a character; each constructor sets one
/// field and leaves the other null. Two sides are equal when both fields compare equal with their
/// == operators, and the == and != operators route through Equals. The hash mixes in the faction's
/// hash when a faction is set, otherwise the character's.
/// </summary>
public struct BattleSide {
    public Faction faction { get; private set; }
    public Character character { get; private set; }

    public BattleSide(Faction faction) {
        this.faction = faction;
        this.character = null;
    }

    public BattleSide(Character character) {
        this.character = character;
        this.faction = null;
    }

    public static bool operator == (BattleSide lhs, BattleSide rhs) {
        return lhs.Equals(rhs);
    }

    public static bool operator != (BattleSide lhs, BattleSide rhs) {
        return !lhs.Equals(rhs);
    }

    public override bool Equals(object obj) {
        if(obj is BattleSide) {
            BattleSide realObj = (BattleSide)obj;
            return Equals(realObj);
        } else {
            return false;
        }
    }

    public bool Equals(BattleSide other) {
        return faction == other.faction && character == other.character;
    }

    public override int GetHashCode() {
        int hash = 17;

        if(faction != null) {
            hash = hash * 16777619 ^ faction.GetHashCode();
        } else {
            hash = hash * 16777619 ^ character.GetHashCode();
        }

        return hash;
    }
}
