/*
 * Butchers a corpse item, either where it lies or at a reserved workbench when the corpse type
 * names a prop type to butcher at. CanExecute checks the corpse's reservation and finds the
 * closest free, reachable completed prop of that type, then passes it to Assigned through the
 * casting context key "table". Assigned reserves the table and the corpse. For a humanoid corpse
 * butchered by a pawn of a controlled player kingdom, Assigned may also open a crisis that pauses
 * Tick until resolved; the answer "No" cancels the command. Tick clears other items off the table,
 * hauls the corpse onto it, walks there and runs the butcher verb. Unassigned releases the
 * reservations and drops the corpse if it is carried.
 */
using UnityEngine;

public class ButcherCorpseCommand : Command {
    public const int BUTCHER_COMMAND_BLOCKED_NO_BUTCHER_TABLE = 5000;

    public ItemActor corpse {
        get;
        private set;
    }
    /// <summary>
    /// Reserved in Assigned and released in Unassigned. It stays null when the corpse type has no
    /// butcher-at prop.
    /// </summary>
    private WorkbenchPropActor butcherAt = null;

    /// <summary>
    /// Assigned sets this only when none is set yet. While it is unresolved, Tick does nothing
    /// after its checks.
    /// </summary>
    public Crisis crisis = null;

    public override string RelevantSkill() {
        return "Cooking";
    }

    public ButcherCorpseCommand(OctSaveInitializer initializer) : base(initializer) {
    }

    public ButcherCorpseCommand(Actor owner, ItemActor corpse) : base(owner) {
        this.corpse = corpse;
    }

    public override void VisitFuturePathTargets(CommandCharacterFacet forExecutor, System.Action<Vector3> visitor)
    {
        // With no table the visitor receives no positions. When the corpse is already on the
        // table, only the table is visited; otherwise the corpse is visited and then the table,
        // matching the haul-then-work order of Tick.
        if(this.butcherAt != null) {
            if(this.butcherAt.item == this.corpse) {
                visitor.Invoke(this.butcherAt.pos);
            }
            else {
                visitor.Invoke(this.corpse.pos);
                visitor.Invoke(this.butcherAt.pos);
            }
        }
    }

    public override string ToString() {
        if(corpse != null) {
            return "Butchering "+corpse.item.type.definition.GetName();
        }

        return "Butchering";
    }

    public override bool Valid() {
        if(!base.Valid()) return false;
        if(corpse == null) return false;
        if(corpse.destroyed) return false;
        return true;
    }
    
    public override string GetBlockedReason(int code) {
        if(code == BUTCHER_COMMAND_BLOCKED_NO_BUTCHER_TABLE) {
            if(this.corpse != null) {
                CorpseItem corpse = this.corpse.item as CorpseItem;

                if(corpse != null) {
                    // Names the prop type this corpse must be butchered at, in place of the
                    // generic table text.
                    return "No available "+corpse.corpseType.butcherAt.name;
                }
            }

            return "No available Butcher Table";
        }

        return base.GetBlockedReason(code);
    }
    
    public override bool CanExecute(CommandCharacterFacet forExecutor, OctScriptContext castingContext = null, Command parent = null, bool micro = false) {
        if(!base.CanExecute(forExecutor, castingContext, parent, micro)) return false;
        
        if(this.corpse.reservedBy != null && this.corpse.reservedBy != forExecutor.actor) {
            BlockedFor(forExecutor, COMMAND_BLOCKED_RESERVED, "Reserved by "+this.corpse.reservedBy);
            return false;
        }

        CorpseItem corpseItem = this.corpse.item as CorpseItem;

        // A corpse type without a butcher-at prop needs no table, so the search is skipped and the
        // check passes.
        if(corpseItem != null && corpseItem.corpseType.butcherAt != null) {
            // Picks the completed prop closest to the executor's tile that has the corpse's
            // butcher-at type, is unreserved and can be reached through its "interact" point.
            WorkbenchPropActor actor = (WorkbenchPropActor)Manager<PropManager>.Instance.ClosestPropByPred(forExecutor.actor.tilePos,
                prop => prop.type == corpseItem.corpseType.butcherAt && prop.reservedBy == null && ((ButcherTablePropActor)prop).CanPathTo(forExecutor.actor, "interact"), PropState.Completed);
            
            if(actor == null) {
                BlockedFor(forExecutor, BUTCHER_COMMAND_BLOCKED_NO_BUTCHER_TABLE);
                return false;
            }
            else if(castingContext != null) {
                castingContext.SetValue("table", actor);
            }
        }
        
        return true;
    }

    protected override bool Assigned(OctScriptContext castingContext) {
        if(!base.Assigned(castingContext))
            return false;
        
        CorpseItem corpseItem = this.corpse.item as CorpseItem;
        if(corpseItem == null) {
            return false;
        }

        if(corpseItem.corpseType.butcherAt != null) {
            // This is the table found in CanExecute. If it is missing or cannot be reserved,
            // assignment fails.
            ButcherTablePropActor table = castingContext.GetValue<ButcherTablePropActor>("table");

            if(table != null) {
                if(this.executor.actor.TryReserve(table, BlockToCancelReservation)) {
                    this.butcherAt = table;
                }
                else return false;
            }
            else return false;
        }

        if(!this.executor.actor.TryReserve(this.corpse, BlockToCancelReservation)) {
            return false;
        }

        // A crisis is raised only when the executor's pawn is in a controlled player kingdom, the
        // Butchered moral interaction type exists and defines a crisis, and the corpse is
        // humanoid.
        if(crisis == null) {
            Pawn pawn = this.executor.character.pawn;
            if(pawn != null) {
                Kingdom kingdom = pawn.title.kingdom;
                if(kingdom != null && Manager<KingdomManager>.Instance.IsControlledPlayerKingdom(kingdom)) {
                    MoralInteractionType ritualCreatedType = Manager<InformationManager>.Instance.GetMoralInteractionType("Oct.Information.MoralInteraction.Butchered");
                    if(ritualCreatedType != null) {
                        if(corpseItem.character.type.genus == CharacterType.Genus.Humanoid) {
                            if(ritualCreatedType.crisis != null) {
                                bool anyoneUpset = false;

                                // Stops at the first member whose reaction lowers opinion by more
                                // than 0.1. For example, a delta of -0.2 counts and -0.05 does
                                // not.
                                foreach(Pawn member in kingdom.members) {
                                    InformationReaction reaction = ritualCreatedType.GetReaction(member, kingdom.ruler, pawn, corpseItem.character.pawn);
                                    if(reaction.deltaOpinion < -0.1f) {
                                        anyoneUpset = true;
                                        break;
                                    }
                                }

                                if(anyoneUpset) {
                                    OctScriptContext ctx = OctScriptContext.AllocateContext();
                                    
                                    ctx.SetValue("ruler", kingdom.ruler);

									OctDatObject kontraObject = Manager<OctDatManager>.Instance.GetOctDatObject("Oct.Demigods.Kontra.Player");
									if (kontraObject != null)
									{
										ctx.SetValue("kontra", kontraObject.Instance() as Demigod);
									}
                                    ctx.SetValue("pawn", pawn);

                                    ctx.SetValue("target", corpseItem.character.pawn);

                                    crisis = new Crisis(ctx, ritualCreatedType.crisis, CrisisResolved);
                                    
                                    // The context is freed right after the Crisis constructor
                                    // returns.
                                    ctx.Free();
                                }
                            }
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only a "No" resolution of this command's own crisis cancels it; any other answer lets Tick
    /// continue.
    /// </summary>
    private void CrisisResolved(Crisis crisis, string resolution) {
        if(crisis == this.crisis) {
            if(resolution == "No") {
                Cancel();
            }
        }
    }

    protected override void Unassigned(CommandCharacterFacet fromExecutor) {
        if(butcherAt != null) {
            fromExecutor.actor.ReleaseIfReserved(butcherAt, BlockToCancelReservation);
            butcherAt = null;
        }

        // A corpse still carried when the command leaves the executor is dropped before its
        // reservation is released.
        if(fromExecutor.character.carrying.Contains(corpse)) {
            fromExecutor.character.Drop(corpse);
        }

        fromExecutor.actor.ReleaseIfReserved(corpse, BlockToCancelReservation);
        
        // An unresolved crisis is destroyed along with the command, while a resolved one is kept.
        if(crisis != null && crisis.resolution == null) {
            crisis.Destroy();
            crisis = null;
        }
        
        base.Unassigned(fromExecutor);
    }

    public override void Tick(float dt) {
        base.Tick(dt);
        Character body = this.executor.actor as Character;

        if(corpse == null) {
            Blocked();
            return;
        }

        CorpseItem corpseItem = this.corpse.item as CorpseItem;
        if(corpseItem == null) {
            Blocked();
            return;
        }

        // A missing or destroyed table blocks the command only when this corpse type needs a
        // table.
        if(corpseItem.corpseType.butcherAt != null) {
            if(butcherAt == null) {
                Blocked();
                return;
            }

            if(butcherAt.destroyed) {
                Blocked();
                return;
            }
        }

        if(crisis != null && crisis.resolution == null) {
            return;
        }

        if(this.bodyVerb != null) {
            if(this.bodyVerb.complete) {
                this.bodyVerb = null;
            }
            else if(this.bodyVerb.interrupted) {
                this.bodyVerb = null;
            }
            else if(this.bodyVerb.failed) {
                if(bodyVerb is GotoVerb) {
                    Blocked(COMMAND_BLOCKED_PATH_FAILED);
                    return;
                }
                else {
                    bodyVerb = null;
                }
            }
        }

        if(bodyVerb == null) {
            if(corpseItem.corpseType.butcherAt != null) {
                // There are three cases. If the corpse is on the table, the executor walks to the
                // interact point and butchers. If another item occupies the table, that item's
                // existing move command or a new MoveItemCommand runs. If the table is empty, the
                // corpse is hauled to its item slot.
                if(this.butcherAt.item != null) {
                    if(this.butcherAt.item == corpse) {
                        if(this.butcherAt.GetPathingTargetDistance(body, "interact") > 0.25f) {
                            AttemptTransitionToVerb(new GotoVerb(this.butcherAt, this.butcherAt.pos, true, RelevantSkill(), 0.25f, "interact"));
                            return;
                        }

                        AttemptTransitionToVerb(new ButcherCorpseVerb(this.corpse, this.butcherAt, RelevantSkill()));
                        return;
                    }
                    else {
                        if(this.butcherAt.item.moveCommand != null) {
                            if(AttemptExecuteChild(this.butcherAt.item.moveCommand)) return;
                        }
                        else {
                            if(AttemptExecuteChild(new MoveItemCommand(this.executor.actor, this.butcherAt.item))) return;
                        }

                        Blocked();
                        return;
                    }
                }
                else {
                    if(!AttemptExecuteChild(new HaulItemCommand(this.executor.character, this.corpse, new ItemTargetPos(this.butcherAt.itemSlot), RelevantSkill()))) {
                        Blocked();
                        return;
                    }
                }
            }
            else {
                // Without a table the stop distance scales with the creature. For example, scale 4
                // gives 1.0 instead of 0.25.
                if(this.corpse.GetPathingTargetDistance(body) > 0.25f * corpseItem.character.type.scale) {
                    AttemptTransitionToVerb(new GotoVerb(this.corpse, this.corpse.pos, true, RelevantSkill(), 0.25f * corpseItem.character.type.scale));
                    return;
                }

                AttemptTransitionToVerb(new ButcherCorpseVerb(this.corpse, null, RelevantSkill()));
            }
        }
    }
}
