/*
 * Keeps the registry of want types with lookup by name and a visitor. It also adds a debug menu
 * entry "Wants" with a "Cycle" action and registers a flow gate at initialization.
 */
using System.Collections.Generic;
using UnityEngine;

public delegate void WantTypeVisitor(WantType type);

public class WantsManager : Manager<WantsManager>
{
    public override void BeginInitialization()
    {
        base.BeginInitialization();

        // The parent "Wants" entry holds the "Cycle" child, whose activation runs DebugCycleWants.
        TabToolEntry toolEntry = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Wants");
        new TabToolEntry(Manager<ToolsManager>.Instance.debug, toolEntry, null, "Cycle").AddActivatedCallback(DebugCycleWants);
        
        Manager<FlowManager>.Instance.AddGate("Oct.Flow.Wants", null);
    }

    private void DebugCycleWants()
    {
        // For each character with wants, eject all their current wants and issue new ones.
        // This is useful to test that fittings will start pursuing their new wants.
        if(Manager<FactionManager>.Instance.playerFaction != null)
        {
            Manager<FactionManager>.Instance.playerFaction.VisitFactionMembers(
                (Character character) =>
                {
                    // Characters without a wants component are skipped; nothing happens when there
                    // is no player faction.
                    if(character.wants != null)
                    {
                        // Evict all non-satisfied wants.
                        for(int i = character.wants.wants.Count - 1; i >= 0; i--)
                        {
                            CharacterWant want = character.wants.wants[i];

                            // Wants that are satisfied or whose type is permanent are kept; every
                            // other want is destroyed before the new roll.
                            if(want.state != CharacterWantState.Satisfied && !want.type.permanent)
                            {
                                want.Destroy();
                            }
                        }

                        // Trigger an immediate roll.
                        character.wants.TriggerRoll();
                    }
                }
            );
        }
    }

    public void AddWantType(WantType type)
    {
        // No duplicate check, so the same type or name can be registered more than once.
        wantTypes.Add(type);
    }

    public void VisitWantTypes(WantTypeVisitor visitor)
    {
        foreach(WantType type in wantTypes)
        {
            visitor(type);
        }
    }

    /// <summary>
    /// Linear scan returning the first type whose name matches, so with duplicate names the
    /// earliest registration wins; returns null when none match.
    /// </summary>
    public WantType GetWantType(string name)
    {
        foreach(WantType type in wantTypes)
        {
            if(type.name == name)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Not saved, so the list holds only types added through AddWantType since startup.
    /// </summary>
    [OctSaveIgnoreField]
    private List<WantType> wantTypes = new List<WantType>();
}
