/// <summary>
/// Animation notify that plays a fixed audio handle once at the triggering actor's position.
/// </summary>
public class AudioNotify : Notify
{
    public IAudioHandle audio { get; private set; }

    public AudioNotify() { }
    public AudioNotify(float time, IAudioHandle audio) : base(time)
    {
        this.audio = audio;
    }

    public override void Trigger(Actor actor)
    {
        base.Trigger(actor);
        Manager<AudioManager>.Instance.PlayOneShot(actor.pos, audio);
    }
}
