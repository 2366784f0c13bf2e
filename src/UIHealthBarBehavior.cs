/*
 * Draws a world-anchored health bar for a character. Each Update tints the bar by the character's
 * relation to the player faction, sizes the fill from the normalized "Health" stat, and projects
 * the character's position to the screen, shrinking the bar with distance. A second bar lags
 * behind the fill and only drops to the new width after a short delay, so the amount lost stays
 * visible. SetCharacter must be called first, and it runs one Update at once. The camera-depth
 * sort key is recomputed every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIHealthBarBehavior : UIElementBehavior {

  public CharacterBehavior charBeh { get; private set; }
  public Image background;
  public Image healthBar;
  public Image previousHealthBar;
  public float lastHealth = 1f;
  public bool inited;
  public float cooldown = 0f;
  public Vector3 offset = Vector3.zero;

  private static UIHealthBarAssets _assets;
  public static UIHealthBarAssets assets {
    get {
      // Looked up once on first access and cached in a static field, so every health bar shares
      // the same asset set.
      if (_assets == null) _assets = Manager<UIManager>.Instance.GetAssets("Oct.UI.HealthBars") as UIHealthBarAssets;
      return _assets;
    }
  }

  public static Color GetColor(Character character) {
    Color color = Color.white;
    if (character != null) {
      // The enemy test runs first, so a hostile character gets enemyColor even if other checks
      // would match. Player-faction members get playerColor, everyone else gets neutralColor, and
      // a null character stays white.
      if (character.AreEnemies(Manager<FactionManager>.Instance.playerFaction)) color = assets.enemyColor;
      else if (Manager<FactionManager>.Instance.IsPlayerFaction(character.faction)) color = assets.playerColor;
      else color = assets.neutralColor;
    }
    return color;
  }

  // Persistant sort key so health bars of things behind others don't float in front of their target
  private float worldSortKey;

  public override float GetSortKey() {
    return worldSortKey;
  }

  public void SetCharacter(CharacterBehavior charBeh) {
    this.charBeh = charBeh;
    Update();
  }

  /// Position the offset of this health bar
  public UIHealthBarBehavior SetOffset(Vector3 offset) {
    this.offset = offset;
    return this;
  }

  private void Update() {
    if (charBeh != null) {
      // Tint
      Color tint = GetColor(charBeh.character);
      // The background is the tint at a quarter of its brightness, with alpha forced to 0.75.
      Color tintShade = tint * 0.25f;
      tintShade.a = 0.75f;
      background.color = tintShade;
      healthBar.color = tint;

      // Interpolate the health value, and wait a moment before making the visible bar fall to
      //  the actual health value so the player can see how much the hit was.
      if (charBeh.character != null) {
        float newValue = charBeh.character.stats.GetNormalizedStatValue("Health");
        // The first reading snaps both bars straight to the value, with no delay.
        if (!inited) {
          inited = true;
          lastHealth = newValue;
          cooldown = 0f;
          // The width is the background width times the health fraction, but never below 6 units
          // while health is above zero. With a background of 100 and health 0.03 this gives 6, not
          // 3; zero health gives 0.
          healthBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newValue > 0f ? Mathf.Max(background.rectTransform.rect.width * newValue, 6f) : 0f);
          previousHealthBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, healthBar.rectTransform.rect.width);
        } else if (lastHealth != newValue) {
          lastHealth = newValue;
          // A fresh change starts a 1-second delay. A change during a running delay raises it to
          // at least 0.5 seconds instead of restarting it at 1.
          if (cooldown == 0f) cooldown = 1f;
          else cooldown = Mathf.Max(0.5f, cooldown);
          healthBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newValue > 0f ? Mathf.Max(background.rectTransform.rect.width * newValue, 6f) : 0f);
        } else if (cooldown > 0f) {
          cooldown -= Time.deltaTime;
          if (cooldown <= 0f) {
            cooldown = 0f;
            // Once the delay runs out, the lagging bar snaps to the current fill width.
            previousHealthBar.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, healthBar.rectTransform.rect.width);
          }
        }
      }

      // Position
      Vector3 start = CameraController.Instance.transform.forward;
      // The character's depth along the camera's forward axis, returned by GetSortKey.
      worldSortKey = Vector3.Dot(start, charBeh.transform.position);
      // Flattening the forward vector makes the character's UI offset turn with the camera's yaw
      // only, not its pitch.
      start.y = 0f;
      start.Normalize();
      Vector3 remoteVector = charBeh.transform.position + Quaternion.LookRotation(start, Vector3.up) * charBeh.WorldUIOffset(this);
      float dist = CameraController.Instance.ForwardDist(remoteVector);
      // Scale is 1 at distance 2 or closer and 0.375 at 50 or farther, easing by the square root
      // in between. At distance 14: 12/48 = 0.25, square root 0.5, scale 0.6875.
      float scale = Mathf.Lerp(1f, 0.375f, Mathf.Pow(Mathf.Clamp((dist - 2f) / 48f, 0f, 1f), 0.5f));
      transform.localScale = Vector3.one * scale;
      // A negative distance means the point is behind the camera, so the bar is parked below the
      // screen.
      if (dist >= 0f)
        transform.position = CameraController.Instance.camera.WorldToScreenPoint(remoteVector) + offset * scale;
      else
        transform.position = new Vector3(0f, -100f, 0f);
    }
  }
}
