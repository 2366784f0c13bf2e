/// <summary>
/// Animation notify that, when triggered, passes its message to the actor's Notify method and skips
/// a null actor.
/// </summary>
public class ActorNotify : Notify
{
    public string message { get; private set; }

    public ActorNotify() { }
    public ActorNotify(float time, string message) : base(time)
    {
        this.message = message;
    }

    public override void Trigger(Actor actor)
    {
        base.Trigger(actor);
        if (actor != null)
        {
            actor.Notify(message);
        }
    }
}
