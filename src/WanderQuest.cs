/*
 * Runs a visit by a wandering party. It travels to a place and stays a random span once there. At
 * departure it rolls once for members who want to join the host kingdom and once for residents who
 * want to leave with the party. In a played place those choices become conversations, and
 * departure waits until they are gone; elsewhere transfers happen at once. Ending the quest clears
 * the guest notification and pending conversations.
 */
using System.Collections.Generic;
using UnityEngine;

public class WanderQuest : Quest {
  public Place target { get; private set; }
  /// <summary>
  /// Base stay length in days, scaled by a random factor on arrival; TimeToLeave sets it to 0.
  /// </summary>
  public float stayForDays { get; private set; } = 1;
  public bool went { get; private set; }
  public TimeStamp leaveAfter { get; private set; }

  /// <summary>
  /// Conversations opened by this visit; each one is removed via ConversationDestroyed, and a
  /// non-empty list holds departure back.
  /// </summary>
  private List<ScriptableConversationInstance> remainingConversations = new List<ScriptableConversationInstance>();
  private DismissPopupNotification guestNotification;
  /// <summary>
  /// rolledJoin and rolledLeave make each roll happen once, even across the ticks spent waiting for
  /// conversations.
  /// </summary>
  private bool rolledJoin;
  private bool rolledLeave;
  private bool notifiedDeparture;
  private Character[] potLeaveChars;
  private Character[] potJoinChars;

  public override string FlowGate { get { return "Oct.Flow.Visitors"; } }

  public WanderQuest(Party executor, Place target) : base(null, null, executor, null) {
    this.target = target;
    executor.GoTo(target);
    // A party already at the target in a played, observed place is discovered immediately, so the
    // visiting notice appears.
    if (executor.place == target && executor.place.playing && executor.observed) Discover();
  }

  public WanderQuest(OctSaveInitializer initializer) : base(initializer) {}

  private void ConversationDestroyed(ScriptableConversationInstance conversation) {
    remainingConversations.Remove(conversation);
  }

  public override void FailedToEnter(Place place) {
    base.FailedToEnter(place);
    End();
  }

  protected override void Ended() {
    if (guestNotification != null) {
      guestNotification.Destroy();
      guestNotification = null;
    }
    for (int i = remainingConversations.Count - 1; i >= 0; i--) {
      // The conversation ConversationManager is currently running is left alive; the others are
      // destroyed.
      if (Manager<ConversationManager>.Instance.scriptableInstance != remainingConversations[i]) {
        remainingConversations[i].Destroy();
      }
    }

    base.Ended();
  }

  public override void Tick(float dt) {
    base.Tick(dt);
    if (target == null) {
      End();
      return;
    }
    if (!went) {
      if (executor.place == target && !executor.leaving) {
        went = true;
        // The stay is scaled by a factor from OctoberMath.DistributedRandom; with stayForDays 1
        // and a factor of 1.5, leaving is due 1.5 days after arrival.
        leaveAfter = Manager<TimeManager>.Instance.seconds + stayForDays * OctoberMath.DistributedRandom(1, 2, 2) * TimeManager.SecondsPerDay;
      }
    } else {
      // After arrival, leaving becomes due at once if the place lost its kingdom, the leader's
      // opinion of the ruler is not positive, or visitors are intimidated in a played place.
      if (target.kingdom == null) {
        leaveAfter = Manager<TimeManager>.Instance.seconds;
      } else if ((int) executor.leader.GetOpinionStrength(target.kingdom.ruler) <= 0) {
        leaveAfter = Manager<TimeManager>.Instance.seconds;
      } else if (target.playing && Manager<MomentManager>.Instance.VisitorsIntimidated()) {
        leaveAfter = Manager<TimeManager>.Instance.seconds;
        // Intimidation also marks both rolls done and destroys every pending conversation, so no
        // one joins or leaves through this visit.
        rolledJoin = true;
        rolledLeave = true;
        for (int i = remainingConversations.Count - 1; i >= 0; i--) {
          remainingConversations[i].Destroy();
        }
      }
      if (Manager<TimeManager>.Instance.seconds >= leaveAfter) {
        // Only humanoid-led parties roll for joins and departures; others go straight to leaving.
        if (executor.leader.character.type.genus == CharacterType.Genus.Humanoid) {
          if (!rolledJoin) {
            if (target.kingdom != null && !target.kingdom.ruler.character.dead) {
              for (int i = executor.members.Count - 1; i >= 0; i--) {
                Pawn visitor = executor.members[i];
                // Visitors are skipped if they are busy in another conversation, off the map,
                // prisoners, serfs, mages or escapees, or do not want to join.
                if (visitor.importantConversations.Count > 0) continue;
                if (visitor.character.offMap) continue;
                if (visitor.title.type == PawnTitleType.Prisoner) continue;
                if (visitor.title.type == PawnTitleType.Serf) continue;
                if (visitor.mage) continue;
                if (visitor.character.GetMoment<EscapeeMoment>() != null) continue;
                if (!visitor.WantsToJoinRuler(target.kingdom.ruler)) continue;
                // In a played place an undiscovered visit creates no conversation, so nobody
                // joins; elsewhere the ruler accepts when its opinion strength of the visitor is
                // at least 2.
                if (target.playing) {
                  if (discovered) {
                    JoinImportantConversation conversation = new JoinImportantConversation(visitor, target.kingdom.ruler, executor, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Conversations.WantsToJoin"), visitor.GetName() + " wants to join");
                    conversation.AddOnDestroy(new ScriptableConversationInstanceDelegate(ConversationDestroyed));
                    remainingConversations.Add(conversation);
                  }
                } else {
                  if ((int) target.kingdom.ruler.GetOpinionStrength(visitor) >= 2) visitor.Transfer(PawnTransferReason.Joined, target.kingdom, PawnTitleType.Noble);
                }
              }
            }
            rolledJoin = true;
          }

          // Departure waits while any join conversation is pending, and the leave roll starts only
          // after those are resolved.
          if (remainingConversations.Count > 0) return;

          if (!rolledLeave) {
            if (executor.members.Count > 0) {
              for (int i = executor.place.present.Count - 1; i >= 0; i--) {
                Pawn resident = executor.place.present[i];
                // Residents are skipped if they rule their kingdom, serve a dead ruler, are busy,
                // not humanoid, prisoners, serfs, mages, escapees, raiding, leaving in a party,
                // already in this party, below opinion strength 2 with the leader, or unwilling.
                if (resident.title.kingdom != null && resident.title.kingdom.ruler == resident) continue;
                if (resident.title.kingdom != null && resident.title.kingdom.ruler.character.dead) continue;
                if (resident.importantConversations.Count > 0) continue;
                if (resident.character.type.genus != CharacterType.Genus.Humanoid) continue;
                if (resident.title.type == PawnTitleType.Prisoner) continue;
                if (resident.title.type == PawnTitleType.Serf) continue;
                if (resident.mage) continue;
                if (resident.character.GetMoment<EscapeeMoment>() != null) continue;
                if (resident.party != null && resident.party.quest is RaidQuest) continue;
                if (resident.party != null && resident.party.leaving) continue;
                if (resident.party == executor) continue;
                if ((int) executor.leader.GetOpinionStrength(resident) < 2) continue;
                if (!resident.WantsToJoinParty(executor)) continue;
                // Only host-kingdom members in a played place who cannot desert need a
                // conversation; all others desert straight into the party.
                if (resident.title.kingdom == target.kingdom && target.playing && !resident.character.CanDesert()) {
                  if (discovered) {
                    LeaveImportantConversation conversation = new LeaveImportantConversation(resident, target.kingdom.ruler, executor, Manager<ConversationManager>.Instance.GetScriptableConversation("Oct.Conversations.WantsToLeave"), resident.GetName() + " wants to leave");
                    conversation.AddOnDestroy(new ScriptableConversationInstanceDelegate(ConversationDestroyed));
                    remainingConversations.Add(conversation);
                  }
                } else {
                  resident.Transfer(PawnTransferReason.Deserted, null, PawnTitleType.None, executor);
                }
              }
            }

            rolledLeave = true;
          }

          if (remainingConversations.Count > 0) return;
        }

        // The departure toast fires at most once, and only for a discovered visit in a played
        // place.
        if (target.playing && !notifiedDeparture) {
          if (discovered) {
            Manager<ToastManager>.Instance.QueueToast(executor.GetName() + " are leaving", ToastStinger.Neutral);
            if (guestNotification != null) {
              guestNotification.Destroy();
              guestNotification = null;
            }
          }
          notifiedDeparture = true;
        }

        // Reached once both rolls are done and no conversation is pending, or directly for
        // non-humanoid leaders.
        End();
      }
    }
  }

  /// <summary>
  /// Makes leaving due now; zeroing stayForDays also makes the arrival computation yield the
  /// current time if the party has not yet arrived.
  /// </summary>
  public void TimeToLeave() {
    leaveAfter = Manager<TimeManager>.Instance.seconds;
    stayForDays = 0;
  }

  /// <summary>
  /// The notice is only created when the party is already at the target; discovery on the way
  /// raises nothing.
  /// </summary>
  protected override void Discovered() {
    base.Discovered();
    if (executor.place == target) {
      guestNotification = new DismissPopupNotification(executor.GetName() + " are visiting", executor.GetName() + " are visiting to check out the colony.", executor.leader.character);
      Manager<ToastManager>.Instance.QueueToast(executor.GetName() + " are visiting", ToastStinger.Neutral);
    }
  }
}
