/*
 * A value type naming where an item should go. It is either a storage slot, whose position and
 * rotation come from its storage, or a bare quarter-tile position. Equality, hashing and IsNone
 * take all three fields into account. None is the instance with no slot, an invalid quarter-tile
 * and no rotation.
 */
using UnityEngine;

public struct ItemTargetPos : IOctSavePostLoad {
    public StorageSlot storageSlot { get; private set; }
    public QtrTilePos qtr { get; private set; }
    public Rotator? rot { get; private set; }

    public ItemTargetPos(StorageSlot storageSlot) {
        this.storageSlot = storageSlot;
        // The slot's position is cached as a quarter-tile, so it is still there after the storage
        // is gone.
        this.qtr = (QtrTilePos)storageSlot.storage.GetSlotPos(storageSlot.slot);
        this.rot = storageSlot.storage.GetSlotRot(storageSlot.slot);
    }

    public ItemTargetPos(QtrTilePos qtr) {
        this.qtr = qtr;
        this.storageSlot = StorageSlot.None;
        this.rot = null;
    }
    
    public void PostLoad() {
        // After loading, an invalid quarter-tile is rebuilt from the slot. If the storage no
        // longer exists, it stays invalid.
        if (!storageSlot.IsNone() && qtr == QtrTilePos.Invalid) {
            if (storageSlot.storage == null) {
                qtr = QtrTilePos.Invalid;
                return;
            }
            qtr = (QtrTilePos)storageSlot.storage.GetSlotPos(storageSlot.slot);
        }
    }

    public Vector3 Pos() {
        // A live storage slot always supplies the position. Otherwise the quarter-tile is lowered
        // or raised to the floor height found by the pathing query.
        if (!storageSlot.IsNone() && !storageSlot.storage.destroyed) {
            return storageSlot.storage.GetSlotPos(storageSlot.slot);
        } else {
            var pos = (Vector3)qtr;
            var floor = Manager<PathingManager>.Instance.GetFloorAt(null, pos, out var _, BlockingQuery.Items);
            pos.y = floor;
            return pos;
        }
    }

    public Rotator? Rot() {
        if (!storageSlot.IsNone() && !storageSlot.storage.destroyed) {
            return storageSlot.storage.GetSlotRot(storageSlot.slot);
        }
        return null;
    }

    public bool IsNone() {
        return storageSlot.IsNone() && qtr == QtrTilePos.Invalid && !rot.HasValue;
    }

    public static bool operator ==(ItemTargetPos lhs, ItemTargetPos rhs) {
        return 
            lhs.storageSlot == rhs.storageSlot &&
            lhs.qtr == rhs.qtr &&
            lhs.rot == rhs.rot;
    }

    public static bool operator !=(ItemTargetPos lhs, ItemTargetPos rhs) {
        return 
            lhs.storageSlot != rhs.storageSlot ||
            lhs.qtr != rhs.qtr ||
            lhs.rot != rhs.rot;
    }

    public override bool Equals(object obj) {
        if (object.ReferenceEquals(obj, null)) {
            return false;
        }
        if (!(obj is ItemTargetPos)) {
            return false;
        }
        return Equals((ItemTargetPos)obj);
    }

    public bool Equals(ItemTargetPos other) {
        return this == other;
    }

    public override int GetHashCode() {
        var hash = 17;
        // Each field is mixed by multiplying and XOR-ing. The rotation is included only when set,
        // so a missing rotation doesn't change the hash.
        hash = hash * 16777619 ^ storageSlot.GetHashCode();
        hash = hash * 16777619 ^ qtr.GetHashCode();
        if (rot != null) {
            hash = hash * 16777619 ^ rot.GetHashCode();
        }
        return hash;
    }

    public static ItemTargetPos None = new ItemTargetPos(QtrTilePos.Invalid);
}
