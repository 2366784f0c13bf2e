/*
 * Positions the main camera each frame from CameraManager state and drives depth of field, the
 * vignette and the edge fog baseline. In the diorama booth the camera snaps to the booth's camera
 * parent with a one-layer culling mask. In third person it uses a fixed field of view and fixed
 * depth-of-field values. Otherwise focus follows zoom, and focal length and aperture follow easing
 * curves across zoom 1.5 to 75. The sky and night lights are switched on for this camera's cull
 * and render and off again afterwards.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using static UnityEngine.Rendering.PostProcessing.DepthOfField;

public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last controller to wake becomes the instance.
    /// </summary>
    public static CameraController Instance { get; private set; }

    public Camera camera;

    public Knife.DeferredDecals.DeferredDecalsSystem decalSystem;

    public VolumetricFogAndMist.VolumetricFog edge;
    public VolumetricFogAndMist.VolumetricFog clouds;
    public GlowOverlay selectedOverlay;

    public bool IsInFront(Vector3 pos)
    {
        // A positive dot product with forward means the point lies in front of the camera plane;
        // ForwardDist returns the same signed depth.
        return Vector3.Dot(pos - transform.position, transform.forward) > 0f;
    }

    public float ForwardDist(Vector3 pos)
    {
        return Vector3.Dot(pos - transform.position, transform.forward);
    }

    public float thirdPersonFocusDistance = 3.0f;
    public float thirdPersonAperture = 7.5f;
    public float thirdPersonFocalLength = 55f;

    public float apertureMin;
    public float apertureMax;

    public EasingFunction.Ease apertureCurve;
    
    public float focalLengthMin;
    public float focalLengthMax;

    public EasingFunction.Ease focalLengthCurve;

    private int defaultCullingMask;
    private float depth;

    void Awake()
    {
        Instance = this;

        camera = GetComponent<Camera>();
        defaultCullingMask = camera.cullingMask;

        edge.fogVoidDepth = edge.fogVoidRadius = 128f;
    }

    void Update()
    {
        var dof = ManagerBehavior.Instance.postVolume.sharedProfile.GetSetting<DepthOfField>();
        var vignette = ManagerBehavior.Instance.postVolume.sharedProfile.GetSetting<Vignette>();

        var aspectRatio = (float)Screen.width / Screen.height;

        // The vignette is 0.24 at aspect 1.77 and falls toward 0.12 at 3.54; Lerp clamps, so
        // narrower screens stay at 0.24. Example: aspect 2.37 gives t ≈ 0.34 and an intensity of
        // about 0.20.
        vignette.intensity.value = Mathf.Lerp(0.24f, 0.12f, (aspectRatio - 1.77f) / 1.77f);

        if (DioramaBooth.Instance != null && DioramaBooth.Instance.dioramaBeh != null)
        {
            // Mask 0x2000 renders layer 13 only.
            camera.cullingMask = 0x2000;
            
            transform.parent.position = DioramaBooth.Instance.dioramaBeh.cameraParent.position;
            transform.parent.rotation = DioramaBooth.Instance.dioramaBeh.cameraParent.rotation;
            transform.localPosition = Vector3.zero;

            // This early return also skips the fog baseline and rotation updates while in the
            // booth.
            return;
        }
        else
        {
            float t;

            if (Manager<CameraManager>.Instance.thirdPersonTarget != null)
            {
                camera.fieldOfView = 60;

                camera.cullingMask = defaultCullingMask;

                transform.parent.position = Manager<CameraManager>.Instance.pos + Manager<CameraManager>.Instance.cameraShake;
                transform.localPosition = new Vector3(0f, 0f, -Manager<CameraManager>.Instance.zoom);

                dof.focusDistance.value = thirdPersonFocusDistance;
                
                dof.focalLength.value = thirdPersonFocalLength;
                dof.aperture.value = thirdPersonAperture;
            }
            else
            {
                // In capture mode the field of view keeps the user's setting, changed 5 degrees
                // per key press; otherwise it is reset to 45.
                if (Manager<CameraManager>.Instance.captureMode)
                {
                    if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.DecreaseFOV"))
                        camera.fieldOfView -= 5;
                    else if (Manager<InputManager>.Instance.IsTriggered("Oct.Settings.Global.Controls.Capture.IncreaseFOV"))
                        camera.fieldOfView += 5;
                }
                else
                {
                    camera.fieldOfView = 45;
                }

                camera.cullingMask = defaultCullingMask;

                transform.parent.position = Manager<CameraManager>.Instance.pos + Manager<CameraManager>.Instance.cameraShake;
                transform.localPosition = new Vector3(0f, 0f, -Manager<CameraManager>.Instance.zoom);

                depth = Manager<CameraManager>.Instance.zoom;
                dof.focusDistance.value = depth;

                // Maps zoom 1.5 to 75 onto t from 0 to 1; for example, zoom 38.25 gives t = 0.5.
                // Zoom outside that span gives t outside 0 to 1, which is passed to the easing
                // functions without clamping.
                t = (depth - 1.5f) / (75f - 1.5f);

                dof.focalLength.value = EasingFunction.GetEasingFunction(focalLengthCurve)(focalLengthMin, focalLengthMax, t);
                dof.aperture.value = EasingFunction.GetEasingFunction(apertureCurve)(apertureMin, apertureMax, t);
            }

            // The fog baseline starts at sea level, drops to the floored camera height if that is
            // lower, and drops to the shown prop layer if layered view is lower still.
            t = Manager<TerrainManager>.Instance.SeaLevel;

            if (Manager<CameraManager>.Instance.height < t)
                t = Mathf.FloorToInt(Manager<CameraManager>.Instance.height);

            if (Manager<PropManager>.Instance.layered && Manager<PropManager>.Instance.layer < t)
                t = Manager<PropManager>.Instance.layer;

            // The further the camera sits below t + 20, the lower the baseline goes. Example: t 10
            // and camera y 14 give f = (30 - 14) * 0.375 = 6 and a baseline of 4; at camera y 30
            // or above, f is 0.
            var f = Mathf.Max((t + 20f - transform.position.y) * 0.375f, 0f);
            edge.baselineHeight = t - f;

            transform.parent.rotation =
                Quaternion.Euler(Manager<CameraManager>.Instance.euler);
        }
    }

    /// <summary>
    /// The lights are on only for this camera's culling and rendering; OnPostRender turns them off
    /// again.
    /// </summary>
    void OnPreCull()
    {
        ManagerBehavior.Instance.Skylight.enabled = true;
        ManagerBehavior.Instance.NightLight.enabled = true;
    }

    void OnPreRender()
    {
        // Decals are rendered for this camera only while the decal system is active and enabled.
        if (decalSystem.isActiveAndEnabled)
            decalSystem.Render(camera);
    }

    void OnPostRender()
    {
        ManagerBehavior.Instance.Skylight.enabled = false;
        ManagerBehavior.Instance.NightLight.enabled = false;
    }
}
