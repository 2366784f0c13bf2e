/*
 * History entry for a room changing type, or being created when there was no previous type. The
 * room's owner is captured at creation, but only when the owner's actor is a character. When an
 * owner is present, the text links to that character.
 */
using UnityEngine;

public class RoomChangeHistoryEntry : HistoryEntry
{
    private RoomActor room;
    private Character owner;

    private RoomType from;
    private RoomType to;
   
    public RoomChangeHistoryEntry(RoomActor room, RoomType from, RoomType to)
    {
        this.room = room;
        var belonging = room.belonging;
        if (belonging != null)
        {
            if (belonging.owner is {} b)
                owner = b.actor as Character;
        }

        this.from = from;
        this.to = to;
    }

    public RoomChangeHistoryEntry(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override string ToString()
    {
        if (owner != null)
        {
            // A null from means the room had no earlier type, so the entry reads as created.
            if (from == null)
                return DatePrefix() + " " + UIManager.CharacterLink(owner) + "'s " + to.name + " created";

            return DatePrefix() + " " + UIManager.CharacterLink(owner) + "'s " + from.name + " became " + to.name;
        }
        else
        {
            if (from == null)
                return DatePrefix() + " " + to.name + " created";

            return DatePrefix() + " " + from.name + " became " + to.name;
        }
    }
}
