
/**
 * Notifies are responsible for triggering events at a particular time in an animation.
 * The primary use case is telling the audio system to play a sound (for things like
 * foley) at a particular point in an animation.
 *
 * To add a custom notify, subclass Notify and implement Trigger() with the custom logic
 * during triggering.
 */
public class Notify
{
    public float time { get; private set; }

    public Notify() { }
    public Notify(float time)
    {
        this.time = time;
    }

    /// <summary>
    /// The base does nothing; subclasses call it first and then act on the actor, which may be null
    /// for some of them.
    /// </summary>
    public virtual void Trigger(Actor actor) { }
}
