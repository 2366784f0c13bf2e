/*
 * A catapult prop that blocks its pathing cell, plays animations and launches projectiles at a
 * stored target. Fire only plays the sound and the fire animation. The projectile is created later
 * by Fired, when Notify receives "Fire", and only if the build is complete and a valid target was
 * set with SetTarget. One fire command is created on demand and forgotten once it is destroyed, so
 * the next request issues a fresh one.
 */
using UnityEngine;

public class CatapultPropActor : TilePropActor {
  public CatapultPropType catapultType { get { return type as CatapultPropType; } }
  /// <summary>
  /// True only while the fire clip is playing and has not yet completed.
  /// </summary>
  public bool firing => animations.IsPlaying("Armature|CatapultFire") && !animations.IsAnimationComplete();
  public StrategicAddress target { get; private set; }
  public void SetTarget (StrategicAddress target) { this.target = target; }
  public FireCatapultCommand fireCommand { get; private set; }
  /// <summary>
  /// Reuses the existing command. The onDestroy handler clears the field, so a destroyed command is
  /// never returned.
  /// </summary>
  public FireCatapultCommand GetOrIssueFireCommand () {
    if (fireCommand == null) {
      fireCommand = new FireCatapultCommand(faction, this);
      fireCommand.onDestroy += ClearFireCommand;
      }
    return fireCommand;
    }
  void ClearFireCommand (Command command) { fireCommand = null; }
  public AnimationFacet animations { get; private set; }
  public CatapultPropActor (PropType type, int prefab, Vector3 pos, int yaw, Faction faction)
    : base(type, prefab, pos, yaw, faction) {}
  public CatapultPropActor (OctSaveInitializer initializer) : base(initializer) {}
  public override void Loaded () {
    base.Loaded();
    // Only actors already in the world re-block their cell. The animations facet is used here
    // without a null check.
    if (InWorld()) Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    animations.SetAnimations(type.animations);
    }
  protected override void Placed () {
    base.Placed();
    Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, true);
    // This class creates the animation facet only here. Loaded, Fire and Broken all call it
    // without null checks.
    animations = new AnimationFacet(this, type.animations);
    animations.PlayAnimation("Armature|CatapultIdle", 1f);
    }
  protected override void BuildStarted () {
    base.BuildStarted();
    Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    }
  protected override void RemoveFromWorld () {
    // Previews skip clearing the cell block. Every other actor unblocks before the base removal
    // runs.
    if (!preview) Manager<PathingManager>.Instance.SetCellBlocked(tilePos, this, false);
    base.RemoveFromWorld();
    }
  protected override void Broken (Actor by) {
    base.Broken(by);
    Manager<PathingManager>.Instance.CellBlockedChanged(tilePos);
    // A broken catapult drops back to the idle clip after the pathing cell is refreshed.
    animations.PlayAnimation("Armature|CatapultIdle", 1f);
    }
    public void Fire()
    {
        if (buildComplete)
        {
            Manager<AudioManager>.Instance.PlayOneShot(pos + Vector3.up * 1.75f, Manager<AudioManager>.Instance.global.GetHandle("CatapultFire"), 1f, OctoberMath.DistributedRandom(0.9f, 1.1f, 2f));
            animations.PlayAnimation("Armature|CatapultFire", 1f);
        }
    }
    private void Fired()
    {
        if (buildComplete && target != StrategicAddress.Invalid)
        {
            // Aim jitter is a random unit direction scaled by a DistributedRandom value between
            // -10 and 10. This moves the aim point up to 10 units from the target.
            Vector3 aimPoint = (Vector3)target + UnityEngine.Random.onUnitSphere * OctoberMath.DistributedRandom(-10f, 10f, 2f);
            Vector3 launchPos = pos + Vector3.up * 1.75f;
            Vector3 delta = aimPoint - launchPos;
            float distance = delta.magnitude;
            float speed = 12.5f;
            // Example: a 25-unit shot at speed 12.5 gives a flight time of 25 / 12.5 = 2 seconds.
            float flightTime = distance / speed;
            // Solving delta = v·t + ½·g·t² for v gives v = delta / t − ½·g·t. Because t = distance
            // / speed, delta / t is the unit direction times speed. Here g is ProjectileGravity
            // scaled by the projectile type's gravity factor.
            Vector3 impulse = delta.normalized * speed - 0.5f * ((Vector3)ProjectileManager.ProjectileGravity * catapultType.projectile.gravity * flightTime);
            new CatapultProjectileActor(this, catapultType.projectile, launchPos, impulse, 100f);
        }
    }
    public override void Notify (string message) {
    base.Notify(message);
    // Fired runs only for the "Fire" message, after the base handling.
    if (message == "Fire") Fired();
    }
  }
