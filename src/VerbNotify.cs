/// <summary>
/// Animation notify that forwards its message to the verb currently held by a Character's bodyVerbs
/// and, when both exist, by its upperVerbs; actors that are not characters are ignored.
/// </summary>
public class VerbNotify : Notify
{
    public string message { get; private set; }

    public VerbNotify() { }
    public VerbNotify(float time, string message) : base(time)
    {
        this.message = message;
    }

    public override void Trigger(Actor actor)
    {
        base.Trigger(actor);
        if (actor is Character)
        {
            var character = (Character)actor;
            if (character.bodyVerbs.verb != null)
            {
                character.bodyVerbs.verb.Notify(message);
            }
            if (character.upperVerbs != null && character.upperVerbs.verb != null)
            {
                character.upperVerbs.verb.Notify(message);
            }
        }
    }
}
