/*
 * Animation notify that turns a weapon trail on or off through a CharacterBehavior at a set
 * animation time. When enabled, the whole notify is passed to EnableWeaponTrail, so its public
 * alignment, sorting, thickness, smoothing, colour and position fields are available there. When
 * disabled, only the bone name is passed to identify the trail to turn off. Actors whose behaviour
 * is not a CharacterBehavior are ignored.
 */
using Ara;

public class WeaponTrailNotify : Notify
{
    public string boneName { get; private set; }
    public bool enabled { get; private set; }
    public AraTrail.TrailAlignment alignment = AraTrail.TrailAlignment.Local;
    public AraTrail.TrailSorting sorting = AraTrail.TrailSorting.NewerOnTop;
    public float thickness = 3 / 16f;
    public float timeInterval = 0f;
    public int smoothness = 4;
    public int cornerRoundness = 6;
    public UnityEngine.Color initialColor = UnityEngine.Color.grey;
    public UnityEngine.Vector3 localPosition = new UnityEngine.Vector3(0f, 0.25f, 0f);

    public WeaponTrailNotify() { }
    public WeaponTrailNotify(float time, string boneName, bool enabled) : base(time)
    {
        this.boneName = boneName;
        this.enabled = enabled;
    }

    public override void Trigger(Actor actor)
    {
        base.Trigger(actor);
        if (actor.behavior is CharacterBehavior)
        {
            var behavior = (CharacterBehavior)actor.behavior;
            if (enabled)
            {
                behavior.EnableWeaponTrail(this);
            }
            else
            {
                behavior.DisableWeaponTrail(boneName);
            }
        }
    }
}
