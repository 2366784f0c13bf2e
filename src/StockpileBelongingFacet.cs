/*
 * Makes a stockpile ownable, with ownership taken only from its parent. The parent is the room
 * that holds all its tiles, or else the area that holds all of them. Its value is its count of
 * indoor tiles.
 */
using System.Linq;
using UnityEngine;

public class StockpileBelongingFacet : BelongingFacet
{
    public StockpileActor stockpile;

    public StockpileBelongingFacet(Actor actor, BelongingsFacet owner) : base(actor, owner)
    {
        stockpile = (StockpileActor)actor;

        // Ownership comes only through inheritance from the parent.
        SetOnlyInheritOwnership(true);
    }

    public StockpileBelongingFacet(OctSaveInitializer initializer) : base(initializer)
    {
    }

    public override void Destroyed()
    {
        SetOwner(null);
        base.Destroyed();
    }

    public override void CalculateParent()
    {
        // First() throws if the stockpile has no tiles. The room at the first tile is kept only if
        // every tile has that same room.
        RoomActor roomActor = Manager<RoomManager>.Instance.GetRoomAt(stockpile.tileIndex.First());
        if (roomActor != null)
        {
            foreach (var tile in stockpile.tileIndex)
            {
                if (Manager<RoomManager>.Instance.GetRoomAt(tile) != roomActor)
                {
                    roomActor = null;
                    break;
                }
            }
        }
        if (roomActor != null)
        {
            SetParent(roomActor.belonging);
            return;
        }
        AreaActor areaActor = Manager<AreaManager>.Instance.GetAreaAt(stockpile.tileIndex.First());
        if (areaActor != null)
        {
            foreach (var tile in stockpile.tileIndex)
            {
                if (Manager<AreaManager>.Instance.GetAreaAt(tile) != areaActor)
                {
                    areaActor = null;
                    break;
                }
            }
        }
        // When neither a single room nor a single area covers the stockpile, no SetParent call is
        // made and the previous parent stays.
        if (areaActor != null)
        {
            SetParent(areaActor.belonging);
        }
    }

    protected override int ComputeValue()
    {
        return SizeToPrestige(stockpile.indoorTiles);
    }

    public override string GetName()
    {
        return ("Stockpile");
    }

    public override string GetSizeText()
    {
        return (stockpile.tileIndex.Count.ToString());
    }

    public override Color GetIconColor()
    {
        return ManagerBehavior.Instance.stockpileColor;
    }

    public override Texture GetIconTexture()
    {
        return ManagerBehavior.Instance.Borders4;
    }

    public override string GetIconText()
    {
        return stockpile.tileIndex.Count.ToString();
    }

    /// <summary>
    /// One prestige per tile; 12 indoor tiles give 12.
    /// </summary>
    public static int SizeToPrestige(int size)
    {
        return size;
    }
}
