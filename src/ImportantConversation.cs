/*
 * A scripted conversation tied to a pawn, a ruler and a party that can wait as a notification
 * until the player takes it up. Building one registers it with the pawn, the ruler and the
 * ConversationManager, and Destroyed undoes those registrations and destroys the notification.
 * Pause remembers the step to continue from and tears down the scene and diorama. Resume runs that
 * step and rebuilds them. Timeout either destroys the conversation or queues it to restart from
 * the conversation's onTimeout step, and Tick is an empty hook that subclasses override.
 */
using UnityEngine;
using HutongGames.PlayMaker;

public class ImportantConversation : ScriptableConversationInstance
{
    public Pawn pawn
    {
        get;
        private set;
    }

    public Pawn ruler
    {
        get;
        private set;
    }

    public Party party
    {
        get;
        private set;
    }

    public ImportantConversationNotification notification
    {
        get;
        private set;
    }

    /// <summary>
    /// The step to run on Resume. It is null until Pause stores one, and Timeout can replace it
    /// with the conversation's onTimeout step.
    /// </summary>
    public ScriptableConversationStep onResume
    {
        get;
        private set;
    }

    /// <summary>
    /// The keys name context entries, so the pawn, ruler and party are read once here and kept. Any
    /// of them may be null, and registration with the pawn or ruler is skipped for a null one.
    /// </summary>
    public ImportantConversation(OctScriptContext context, ScriptableConversation conversation, string pawnKey, string rulerKey, string partyKey, string caption, float timeout = 0.0f) : base(context, conversation)
    {
        this.pawn = context.GetValue<Pawn>(pawnKey);
        this.ruler = context.GetValue<Pawn>(rulerKey);
        this.party = context.GetValue<Party>(partyKey);
        this.notification = new ImportantConversationNotification(this, context.ReplaceVars(caption), timeout);
        if (this.pawn != null)
        {
            this.pawn.AddImportantConversation(this);
        }
        if (this.ruler != null)
        {
            this.ruler.AddImportantConversation(this);
        }
        Manager<ConversationManager>.Instance.AddImportantConversation(this);
    }

    /// <summary>
    /// Here context is the one built by the base constructor from the given pawns, so the caption's
    /// variables are replaced against it.
    /// </summary>
    public ImportantConversation(Pawn pawn, Pawn ruler, Party party, ScriptableConversation conversation, string caption, float timeout = 0f) : base(pawn, ruler, party, conversation)
    {
        this.pawn = pawn;
        this.ruler = ruler;
        this.party = party;
        this.notification = new ImportantConversationNotification(this, context.ReplaceVars(caption), timeout);
        if (this.pawn != null)
        {
            this.pawn.AddImportantConversation(this);
        }
        if (this.ruler != null)
        {
            this.ruler.AddImportantConversation(this);
        }
        Manager<ConversationManager>.Instance.AddImportantConversation(this);
    }

    /// <summary>
    /// Restores from a save without registering with pawns or the manager.
    /// </summary>
    public ImportantConversation(OctSaveInitializer initializer) : base(initializer)
    {

    }

    /// <summary>
    /// Unregisters in the reverse order of construction, then destroys the notification, before the
    /// base teardown runs.
    /// </summary>
    protected override void Destroyed()
    {
        if (this.ruler != null)
        {
            this.ruler.RemoveImportantConversation(this);
        }
        if (this.pawn != null)
        {
            this.pawn.RemoveImportantConversation(this);
        }
        this.notification.Destroy();
        Manager<ConversationManager>.Instance.RemoveImportantConversation(this);
        base.Destroyed();
    }

    public override void Begin()
    {
        base.Begin();

        if (pawn != null)
        {
            // Starting the conversation means the player kingdom has now met the pawn.
            Manager<KingdomManager>.Instance.playerKingdom.Meet(pawn);
        }
    }

    /// <summary>
    /// A null step means there is nothing to come back to, so the conversation is destroyed instead
    /// of paused.
    /// </summary>
    public void Pause(ScriptableConversationStep onResume)
    {
        if (onResume == null)
        {
            Destroy();
            return;
        }

        this.onResume = onResume;
        if (this.scriptableScene != null)
        {
            this.scriptableScene.Close();
            this.scriptableScene = null;
        }
        // The diorama is ended only if the booth is currently showing this conversation's diorama,
        // so another conversation's diorama is left alone.
        if (this.conversation.diorama != null && DioramaBooth.Instance.dioramaBeh != null && DioramaBooth.Instance.dioramaBeh.diorama == conversation.diorama)
        {
            DioramaBooth.Instance.EndDiorama();
        }
        // The manager is told the scripted conversation ended only when this instance is the one
        // it is running.
        if (Manager<ConversationManager>.Instance.scriptableInstance == this)
        {
            Manager<ConversationManager>.Instance.ScriptableConversationEnded();
        }
        inProgress = false;
    }

    /// <summary>
    /// Does nothing until Pause or Timeout has stored a step. The scene is reshown only when a
    /// diorama exists and no scene is open, and then the diorama's "Scene" FSM variable is pointed
    /// at the scene object.
    /// </summary>
    public void Resume()
    {
        if (this.onResume != null)
        {
            inProgress = false;
            this.ExecuteStep(onResume);
            if (this.conversation.diorama != null)
            {
                if (this.scriptableScene == null)
                {
                    ShowScene();
                }
                DioramaBooth.Instance.BeginDiorama(conversation.diorama, context);
                if (DioramaBooth.Instance.dioramaFSM)
                {
                    FsmGameObject fsmObject;
                    if ((fsmObject = DioramaBooth.Instance.dioramaFSM.FsmVariables.GetFsmGameObject("Scene")) != null)
                    {
                        fsmObject.Value = scriptableScene.gameObject;
                    }
                }
            }
        }
    }

    public virtual void Timeout(Notification notification)
    {
        // Once destroyed, a later timeout is ignored.
        if (this.destroyed == true) return;

        if (this.conversation.onTimeout == null)
        {
            Destroy();
            return;
        }
        // A conversation that was never paused has no onResume, so it is destroyed even when an
        // onTimeout step exists.
        if (onResume == null)
        {
            Destroy();
            return;
        }

        // The queued conversation will resume at the timeout step instead of the step it was
        // paused on.
        this.onResume = this.conversation.onTimeout;
        Manager<ConversationManager>.Instance.QueueScriptableConversation(this);
    }

    public virtual void Tick(float dt)
    {

    }
}
