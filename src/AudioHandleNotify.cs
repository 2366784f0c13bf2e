/// <summary>
/// Animation notify that looks up the named audio handle on a Character and plays it once at the
/// actor's position; other actor types are ignored.
/// </summary>
public class AudioHandleNotify : Notify
{
    public string name;

    public AudioHandleNotify() { }
    public AudioHandleNotify(float time, string name) : base(time)
    {
        this.name = name;
    }

    public override void Trigger(Actor actor)
    {
        base.Trigger(actor);
        Character character;
        if ((character = actor as Character) != null)
        {
            Manager<AudioManager>.Instance.PlayOneShot(actor.pos, character.GetAudioHandle(name));
        }
    }
}
