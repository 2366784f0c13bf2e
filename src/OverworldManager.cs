/*
 * Renders the overworld through an orthographic camera into a texture sized to the canvas and
 * converts between canvas pixels and overworld coordinates. Pan and zoom calls only move a target,
 * and Tick eases the camera toward it each frame. Each camera change notifies onViewChange
 * listeners. BeginInitialization must run before Tick or the conversions, because it creates
 * renderTexture and assigns the camera.
 */
using UnityEngine;
using Shapes;

public class OverworldManager : Manager<OverworldManager> {

	public RenderTexture renderTexture;
	public OverworldCamera camera;
	[field: OctSaveIgnoreField]
	public bool enabled { get; private set; }
	[OctSaveIgnoreField]
	private System.Action onViewChange;

	public void SetEnabled(bool enabled){
		this.enabled = enabled;

		if(camera != null){
			camera.gameObject.SetActive(enabled);
		}
	}

	public void SetSpeed(float speed) {
		this.speed = speed;
	}
	/// <summary>
	/// Multiplies the easing rate in Tick; 1 is the default.
	/// </summary>
	public float speed { get; private set; } = 1f;

	/// <summary>
	/// Pixels become unit fractions, then world units across a view 2*size high and 2*size*aspect
	/// wide. With width 800, height 600, an 800x600 texture and size 5, the point (400,0) becomes
	/// (6.67,0) plus focus. A delta skips adding focus.
	/// </summary>
	public Vector2 LocalToOverworld(Vector2 local, float width, float height, bool delta = false, bool targetSpace = false){
		Vector2 anchored = local;
		
		Vector2 pixelsToUnit = new Vector2(1f/width, 1f/height);
		anchored.Scale(pixelsToUnit);

		float sizeToUse = targetSpace ? targetSize : size;
		Vector2 unitsToWorld = new Vector2(sizeToUse*2*(renderTexture.width/(float)renderTexture.height), sizeToUse*2);
		anchored.Scale(unitsToWorld);

		if(!delta){
			Vector2 focusToUse = targetSpace ? targetFocus : focus;
			anchored += focusToUse;
		}

		return anchored;
	}
	/// <summary>
	/// Reverses LocalToOverworld step by step: it subtracts focus unless this is a delta, divides
	/// by the view extent, then scales to pixels.
	/// </summary>
	public Vector2 OverworldToLocal(Vector2 ow, float width, float height, bool delta=false, bool targetSpace=false) {
		Vector2 focusToUse = targetSpace ? targetFocus : focus;
		Vector2 owF = ow;
		if(!delta) owF -= focusToUse;
		float sizeToUse = targetSpace ? targetSize : size;
		Vector2 worldToUnit = new Vector2(
			1f/(sizeToUse*2*(renderTexture.width/(float)renderTexture.height)),
			1f/(sizeToUse*2)
		);
		Vector2 unitToPixels = new Vector2(width, height);
		owF.Scale(worldToUnit);
		owF.Scale(unitToPixels);

		return owF;
	}

	public void AddOnViewChange(System.Action onViewChange){
		this.onViewChange += onViewChange;
	}
	public void RemoveOnViewChange(System.Action onViewChange){
		this.onViewChange -= onViewChange;
	}

	private Vector3 current => new Vector3(focus.x, size, focus.y);
	/// <summary>
	/// Packs focus in x and z and size in y, matching current, so Tick eases pan and zoom along one
	/// vector and both finish together.
	/// </summary>
	[OctSaveIgnoreField]
	private Vector3 target;
	public Vector2 targetFocus {
		get => new Vector2(target.x, target.z);
		private set {
			target.x = value.x;
			target.z = value.y;
		}
	}
	public float targetSize {
		get => target.y;
		private set => target.y = value;
	}
	public Vector2 focus {
		get => new Vector2(camera.transform.parent.localPosition.x, camera.transform.parent.localPosition.z);
		// Setting focus jumps at once and moves the target too, so Tick does not pull it back. The
		// size setter below does the same.
		private set {
			target.x = value.x;
			target.z = value.y;
			camera.transform.parent.localPosition = new Vector3(target.x, 0, target.z);
			onViewChange?.Invoke();
		}
	}
	public float size {
		get => camera.camera.orthographicSize;
		set {
			targetSize = value;
			camera.camera.orthographicSize = value;
			onViewChange?.Invoke();
		}
	}

	public void PanTo(Vector2 overworld) {
		targetFocus = overworld;
	}
	public void SizeTo(float size) {
		targetSize = size;
	}
	public void Stop() {
		// Copying the present view into the target makes Tick's delta zero, so easing halts.
		targetFocus = focus;
		targetSize = size;
	}

	public void Pan(Vector2 overworldDelta) {
		targetFocus += overworldDelta;
	}
	public void DeltaSize(float delta) {
		// Freezes any pending pan at the present focus and clamps the zoom to between 1 and 12.
		targetFocus = focus;
		targetSize = Mathf.Clamp(targetSize + delta, 1f, 12f);
	}
	public void DeltaSize(float delta, Vector2 owAnchor) {
		// With the anchor at (4,0) and targetSize 2, anch is (2,0). A delta of 1 makes the size 3,
		// so the focus shifts by 4 - 6 = -2 on x.
		Vector2 anch = owAnchor/targetSize;
		targetSize = Mathf.Clamp(targetSize + delta, 1f, 12f);
		targetFocus += (owAnchor) - (anch*targetSize);
	}

	public override void BeginInitialization() {
		base.BeginInitialization();

		RectTransform canvasRect = ManagerBehavior.Instance.canvas.GetComponent<RectTransform>();
		renderTexture = new RenderTexture(Mathf.RoundToInt(canvasRect.rect.width), Mathf.RoundToInt(canvasRect.rect.height), 32);

		camera = ManagerBehavior.Instance.OverworldCamera;
		camera.camera.targetTexture = renderTexture;

		camera.camera.backgroundColor = Manager<KingdomManager>.Instance.overworldClearColor;
		
		Renderer mapRenderer = ManagerBehavior.Instance.OverworldMap.GetComponentInChildren<Renderer>();
		// Works on a copy, so the texture and color changes do not touch the shared material
		// asset.
		mapRenderer.sharedMaterial = new Material(mapRenderer.sharedMaterial);
		mapRenderer.sharedMaterial.mainTexture = Manager<KingdomManager>.Instance.overworldTexture;
		mapRenderer.sharedMaterial.color = Manager<KingdomManager>.Instance.overworldColor;

		// Seeds the target size from the camera so the first Tick does not zoom toward zero.
		targetSize = camera.camera.orthographicSize;
	}

	public override void Tick(float dt) {
		base.Tick(dt);
		RectTransform canvasRect = ManagerBehavior.Instance.canvas.GetComponent<RectTransform>();
		// Rebuilds the render texture whenever the rounded canvas size no longer matches it.
		if(Mathf.RoundToInt(canvasRect.rect.width) != renderTexture.width || Mathf.RoundToInt(canvasRect.rect.height) != renderTexture.height){
			if(renderTexture != null){
				renderTexture.Release();
				renderTexture = null;
			}
			camera.camera.targetTexture = renderTexture = new RenderTexture(Mathf.RoundToInt(canvasRect.rect.width), Mathf.RoundToInt(canvasRect.rect.height), 32);
		}
		Vector3 delta = target-current;
		float magnitude = delta.magnitude;
		if(magnitude > 0f){
			delta /= magnitude;
			// Each frame moves a fraction 10*speed*frame time of the remaining distance, capped at
			// the whole distance. At distance 2, speed 1 and a frame of 0.016s, the step is 0.32.
			// It uses unscaled time, so time scale does not affect it.
			magnitude = Mathf.Min(10f*speed*magnitude*Time.unscaledDeltaTime, magnitude);
			Vector3 dp = delta*magnitude;
			dp.y = 0f;
			camera.transform.parent.localPosition = camera.transform.parent.localPosition + dp;
			float ds = delta.y*magnitude;
			camera.camera.orthographicSize += ds;
			onViewChange?.Invoke();
		}
	}
}
