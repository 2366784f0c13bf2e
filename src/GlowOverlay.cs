/*
 * Draws the selected renderers of registered behaviours into a screen-sized glow mask and
 * composites that mask into a render texture, which is handed to the manager's outline display.
 * Start creates the materials, the camera command buffer and the output texture. Adding, removing
 * or calling MarkDirty only sets a flag; Update then rebuilds the buffer on the next frame and
 * pushes the blur settings to the composite material every frame. The buffer records renderers at
 * rebuild time, so a change to what should glow only shows after MarkDirty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class GlowOverlay : MonoBehaviour
{
    [Range(0, 10)]
    public float intensity = 10;

    private CommandBuffer commandBuffer;

    private Material glowMat;

    private Material blurMaterial;

    private Vector2 blurTexelSize;

    private int prePassRenderTexID;

    private int glowColorID;

    public Color color;

    public float blurDirections = 16;

    public float blurQuality = 3;

    public float blurSize = 8;

    public string commandBufferName;

    public RenderTexture output { get; private set; }

    private RenderTargetIdentifier outputID;

    /// <summary>
    /// Behaviours whose selected behaviours are walked on rebuild. Adding one that is already
    /// present leaves the set unchanged but still flags a rebuild.
    /// </summary>
    private HashSet<OctBehavior> behaviors = new HashSet<OctBehavior>();

    private bool dirty = false;

    public void MarkDirty()
    {
        dirty = true;
    }

    public void AddBehavior(OctBehavior beh)
    {
        behaviors.Add(beh);
        dirty = true;
    }

    public void RemoveBehavior(OctBehavior beh)
    {
        behaviors.Remove(beh);
        dirty = true;
    }

    public bool ContainsBehavior(OctBehavior beh)
    {
        return behaviors.Contains(beh);
    }

    Material compositeMat;

    void Start()
    {
        glowMat = new Material(Shader.Find("Hidden/GlowCmdShader"));
        compositeMat = new Material(Shader.Find("Hidden/GlowComposite"));
        glowColorID = Shader.PropertyToID("_GlowColor");
        prePassRenderTexID = Shader.PropertyToID("_GlowPrePassTex");

        var camera = GetComponent<Camera>();

        commandBuffer = new CommandBuffer();
        commandBuffer.name = commandBufferName;
        // The camera replays the recorded commands after image effects every frame, so the buffer
        // only has to be re-recorded when its contents change.
        camera.AddCommandBuffer(CameraEvent.AfterImageEffects, commandBuffer);

        output = new RenderTexture(Screen.width, Screen.height, 32, UnityEngine.Experimental.Rendering.DefaultFormat.LDR);
        outputID = output;

        ManagerBehavior.Instance.outlines.texture = output;
    }

    void RebuildCommandBuffer()
    {
        commandBuffer.Clear();
        commandBuffer.GetTemporaryRT(prePassRenderTexID, Screen.width, Screen.height, 0, FilterMode.Bilinear, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 2);
        commandBuffer.SetRenderTarget(prePassRenderTexID);
        // Clears colour and depth to transparent, so only the renderers drawn below leave glow in
        // the mask.
        commandBuffer.ClearRenderTarget(true, true, Color.clear);
        commandBuffer.SetGlobalColor(glowColorID, color);
        foreach (var behavior in behaviors)
        {
            behavior.VisitSelectedBehaviors(beh =>
            {
                foreach (var rend in beh.renderers)
                {
                    if (rend && beh.IncludeInOutline(rend))
                    {
                        for (int i = 0; i < rend.sharedMaterials.Length; i++)
                        {
                            // Null submaterials and those using the manager's null shader are
                            // skipped. Every other submaterial index gets its own glowMat draw of
                            // the renderer.
                            if (rend.sharedMaterials[i] != null && rend.sharedMaterials[i].shader != ManagerBehavior.Instance.NullShader)
                            {
                                commandBuffer.DrawRenderer(rend, glowMat, i);
                            }
                        }
                    }
                }
            });
        }
        commandBuffer.Blit(prePassRenderTexID, outputID, compositeMat, 0);
    }

    void Update()
    {
        // Set blur parameters
        compositeMat.SetFloat("_OutlineIntensity", intensity);
        compositeMat.SetFloat("_OutlineBlurDirections", blurDirections);
        compositeMat.SetFloat("_OutlineBlurQuality", blurQuality);
        compositeMat.SetFloat("_OutlineBlurSize", blurSize);
        // The flag is cleared before rebuilding, so a MarkDirty raised during the rebuild causes
        // one more rebuild on the next frame.
        if (dirty)
        {
            dirty = false;
            RebuildCommandBuffer();
        }
    }
}
