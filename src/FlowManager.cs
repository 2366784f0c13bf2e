/*
 * Keeps named gates, which are on/off switches with change callbacks, and a set of saved string
 * flags. `FlowGate` values in `gates` hold each gate's listeners and kind. Open state lives
 * separately, in `openGates` for persistent gates and `openTransientGates` for transient ones.
 * Opening or closing a gate calls its listeners only when the state really changes. `UpdateGates`
 * sends the current state to every listener again after a new game or a load. `IsGateOpen` also
 * depends on the guided-experience game setting.
 */
using System;
using System.Collections.Generic;

using Object = UnityEngine.Object;

/// <summary>
/// `FlowGate` is a struct, so any change made through a local copy has to be written back into
/// `gates` to take effect.
/// </summary>
public struct FlowGate
{
    public Action<bool> onChange { get; private set; }

    public bool nonTutorial;
    public bool transient;

    public void AddOnChange(System.Action<bool> onChange)
    {
        // Several listeners can share one gate, because the delegates are combined.
        this.onChange = (Action<bool>)Delegate.Combine(this.onChange, onChange);
    }
    public void RemoveOnChange(System.Action<bool> onChange)
    {
        this.onChange = (Action<bool>)Delegate.Remove(this.onChange, onChange);
    }
}

public class FlowManager : Manager<FlowManager>
{
    /// <summary>
    /// Unlike `openGates` and `flags`, this set carries `OctSaveIgnoreField`, so the open state of
    /// transient gates is kept apart from the saved state.
    /// </summary>
    [OctSaveIgnoreField]
    HashSet<string> openTransientGates = new HashSet<string>();

    [field: OctSaveIgnoreField]
    public Dictionary<string, FlowGate> gates { get; private set; } = new Dictionary<string, FlowGate>();
    HashSet<string> openGates = new HashSet<string>();
    public HashSet<string> flags { get; private set; } = new HashSet<string>();

    [OctSaveIgnoreField]
    public List<FlowDebugBase> debugs = new List<FlowDebugBase>();

    public void AddGate(string name, System.Action<bool> onChange = null)
    {
        if (!gates.TryGetValue(name, out FlowGate gate))
        {
            gate = new FlowGate();
            gates[name] = gate;
        }

        if (onChange != null)
        {
            gate.AddOnChange(onChange);
            // The updated copy is stored again, because the struct returned from `TryGetValue` is
            // separate from the dictionary entry.
            gates[name] = gate;
            // A new listener is told the current state right away, so it does not wait for the
            // next change.
            onChange(IsGateOpen(name));
        }
    }

    public void RemoveGateChange(string name, System.Action<bool> onChange)
    {
        if (gates.TryGetValue(name, out FlowGate gate))
        {
            gate.RemoveOnChange(onChange);
            gates[name] = gate;
        }
    }
    public void OpenGate(string name)
    {
        // Names missing from `gates` are ignored. A gate has to be added or marked before it can
        // be opened.
        if (gates.TryGetValue(name, out FlowGate gate))
        {
            // Transient and persistent gates keep their open state in different sets, so each
            // branch checks only its own set.
            if (gate.transient)
            {
                if(!openTransientGates.Contains(name))
                {
                    openTransientGates.Add(name);
                    if (gate.onChange != null)
                    {
                        gate.onChange(true);
                    }
                }
            }
            else
            {
                if (!openGates.Contains(name))
                {
                    openGates.Add(name);
                    if (gate.onChange != null)
                    {
                        gate.onChange(true);
                    }
                }
            }
        }
    }

    public void CloseGate(string name)
    {
        if (gates.TryGetValue(name, out FlowGate gate))
        {
            if (gate.transient)
            {
                if (openTransientGates.Contains(name))
                {
                    openTransientGates.Remove(name);
                    if (gate.onChange != null)
                    {
                        gate.onChange(false);
                    }
                }
            }
            else
            {
                if (openGates.Contains(name))
                {
                    openGates.Remove(name);
                    if (gate.onChange != null)
                    {
                        gate.onChange(false);
                    }
                }
            }
        }
    }

    public bool IsGateOpen(string name)
    {
        // A null name means no gate, which counts as open.
        if (name == null)
        {
            return true;
        }

        if (gates.TryGetValue(name, out FlowGate gate))
        {
            if (gate.transient)
            {
                return openTransientGates.Contains(name);
            }

            if (gate.nonTutorial)
            {
                return openGates.Contains(name);
            }

            // When the guided experience is off, ordinary gates always report open. Transient and
            // non-tutorial gates still follow their open sets. For example, an ordinary gate that
            // was never opened reads true when the setting is off and false when it is on.
            if (!Manager<SettingsManager>.Instance.GetGameBoolValue("Oct.Settings.Game.GuidedExperience"))
            {
                return true;
            }

            return openGates.Contains(name);
        }

        return false;
    }

    public void MarkNonTutorialGate(string name)
    {
        // Marking a gate creates it if it is missing. Any listeners already on the gate are kept,
        // because the existing struct is modified and stored again.
        if (!gates.TryGetValue(name, out FlowGate gate))
        {
            gate = new FlowGate();
        }

        gate.nonTutorial = true;
        gates[name] = gate;
    }

    public void MarkTransientGate(string name)
    {
        if (!gates.TryGetValue(name, out FlowGate gate))
        {
            gate = new FlowGate();
        }

        gate.transient = true;
        gates[name] = gate;
    }

    public void SetFlag(string flag)
    {
        flags.Add(flag);
    }

    public void ClearFlag(string flag)
    {
        flags.Remove(flag);
    }

    public bool GetFlag(string flag)
    {
        return flags.Contains(flag);
    }

    public void ClosePersistentGates()
    {
        // `CloseGate` changes only the open sets, not `gates`, so this loop can call it while
        // iterating.
        foreach (var kvp in gates)
        {
            if (!kvp.Value.transient)
            {
                CloseGate(kvp.Key);
            }
        }
    }

    public void AddFlowDebug(FlowDebugBase debug)
    {
        debugs.Add(debug);
    }

    public void UpdateGates()
    {
        // Listeners are called whether or not the state changed. This keeps them in step after the
        // open sets or the setting changed without any callback running.
        foreach (var kvp in gates)
        {
            if (IsGateOpen(kvp.Key))
            {
                if (kvp.Value.onChange != null)
                {
                    kvp.Value.onChange(true);
                }
            }
            else
            {
                if (kvp.Value.onChange != null)
                {
                    kvp.Value.onChange(false);
                }
            }
        }
    }

    public override void Initialized()
    {
        base.Initialized();
        // A single "Flow" root entry holds every top-level debug. Children are reached through
        // their groups.
        TabToolEntry parent = new TabToolEntry(Manager<ToolsManager>.Instance.debug, null, null, "Flow");

        foreach (FlowDebugBase debug in debugs)
        {
            if (debug.parent == null)
            {
                debug.InitializeTools(parent);
            }
        }
    }

    public override void ResetGame()
    {
        base.ResetGame();

        // Persistent gates close and call their listeners. Transient gates stay as they are.
        ClosePersistentGates();
        flags.Clear();
    }

    public override void NewGame()
    {
        base.NewGame();

        UpdateGates();
    }
    public override void PostLoad()
    {
        base.PostLoad();

        UpdateGates();
    }
}
