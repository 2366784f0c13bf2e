/*
 * Sends a party to a place and, on arrival, founds a kingdom there under the party's leader,
 * moving the other members into it as nobles. The quest ends if the place cannot be entered or
 * already has a kingdom.
 */
using UnityEngine;

public class SettleQuest : Quest {
  public Place target;

  public SettleQuest(Party executor, Place target) : base(null, null, executor, null) {
    this.target = target;
    executor.GoTo(target);
  }

  public SettleQuest(OctSaveInitializer initializer) : base(initializer) {}

  public override void FailedToEnter(Place place) {
    base.FailedToEnter(place);
    End();
  }

  public override void Tick(float dt) {
    base.Tick(dt);
    if (executor.place == target && !executor.leaving) {
      if (target.kingdom == null) {
        executor.leader.beh.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
        Pawn oldLeader = executor.leader;
        // The leader is taken out of the party before the Kingdom is built, so the later loop only
        // transfers the remaining members.
        executor.RemoveMember(oldLeader, false);

        Kingdom kingdom = new Kingdom(target, oldLeader, false);
        // The log line reads the new ruler back through target.kingdom.
        Manager<KingdomManager>.Instance.Log("Kingdoms", target.kingdom.ruler.GetLogName() + ": founded " + kingdom.GetLogName() + " at " + target.GetLogName());

        if (executor != null) {
          for (int i = executor.members.Count - 1; i >= 0; i--) {
            executor.members[i].Transfer(PawnTransferReason.Joined, kingdom, PawnTitleType.Noble);
          }
        }

        return;
      } else {
        End();
      }
    }
  }
}
