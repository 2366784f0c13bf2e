/*
 * Runs a scripted crisis as a queued conversation and tracks live crises in CrisisManager.
 * Creating a Crisis registers it, publishes it to its script context as "crisis", takes a
 * reference on that context and queues the conversation. Resolve runs matching resolution scripts
 * and then the callback. Both resolution and the end of the conversation lead to Destroy, which
 * releases the context and unregisters the crisis.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJSON;

public class Crisis {
    public OctScriptContext context;
    public CrisisDefinition definition { get; private set; }
    public System.Action<Crisis, string> onResolve { get; private set; }
    public string resolution { get; private set; }
    public ScriptableConversationInstance conversation { get; private set; }
    public bool destroyed { get; private set; }

    public Crisis(OctScriptContext context, CrisisDefinition definition, System.Action<Crisis, string> onResolve) {
        this.context = context;
        this.definition = definition;
        this.onResolve = onResolve;
        Manager<CrisisManager>.Instance.AddCrisis(this);
        context.SetValue("crisis", this);
        // Balanced by context.Free in Destroy.
        context.Reference();
        conversation = new ScriptableConversationInstance(context, definition.conversation);
        conversation.AddOnDestroy(ConversationDestroyed);
        Manager<ConversationManager>.Instance.QueueScriptableConversation(conversation);
    }

    public Crisis(OctSaveInitializer initializer) { }

    public void Resolve(string resolution) {
        this.resolution = resolution;
        // Only scripts scoring above zero in this context run, in list order, before onResolve
        // sees the result.
        foreach(OctScript script in definition.resolutionScripts) {
            if(script.Score(context) > 0) {
                script.Execute(context);
            }
        }
        if(onResolve != null) {
            onResolve(this, resolution);
        }
        Destroy();
    }

    public void ConversationDestroyed(ScriptableConversationInstance instance) {
        Destroy();
    }

    public void Destroy() {
        // Keeps the context from being freed twice, e.g. if destroying the conversation calls back
        // into ConversationDestroyed after Resolve.
        if(destroyed) {
            return;
        }
        destroyed = true;
        context.Free();
        conversation.Destroy();
        Manager<CrisisManager>.Instance.RemoveCrisis(this);
    }
}

public class CrisisDefinition : OctDatGlobal {
    public ScriptableConversation conversation;
    public List<OctScript> resolutionScripts = new List<OctScript>();

    public CrisisDefinition(OctDatGlobalInitializer initializer) : base(initializer) {
        if(!initializer.forDefaults) {
            Manager<CrisisManager>.Instance.AddDefinition(this);
        }
    }
}

public class CrisisManager : Manager<CrisisManager> {
    /// <summary>
    /// Definitions come from data and are left out of saves; live crises are saved.
    /// </summary>
    [OctSaveIgnoreField]
    private List<CrisisDefinition> definitions = new List<CrisisDefinition>();
    private List<Crisis> crisises = new List<Crisis>();

    public void AddDefinition(CrisisDefinition definition) {
        definitions.Add(definition);
    }

    public CrisisDefinition GetDefinition(string id) {
        // Linear search returning the first definition with a matching id, or null.
        foreach(CrisisDefinition definition in definitions) {
            if(definition.id == id) {
                return definition;
            }
        }
        return null;
    }

    public void AddCrisis(Crisis crisis) {
        crisises.Add(crisis);
    }

    public void RemoveCrisis(Crisis crisis) {
        crisises.Remove(crisis);
    }
}
