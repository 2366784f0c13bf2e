/*
 * Renders a cloud dome mesh into a render texture on every frame of the camera it is attached to.
 * Awake registers a single static instance and copies the material. It then attaches a command
 * buffer that runs before the opaque image effects. Through that instance other code changes the
 * colour and cover of the copied material, which is the one the buffer draws with.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class CloudPass : MonoBehaviour
{
    public static CloudPass Instance;
    
    public GameObject cloudDome;
    public RenderTexture clouds;
    public Material cloudMat;
    private CommandBuffer commandBuffer;
    public string commandBufferName;

    public void SetCloudColor(Color color)
    {
        cloudMat.color = color;
    }
    
    public void SetCloudCover(float cover)
    {
        cloudMat.SetFloat("_Cover", cover);
    }

    private void Awake()
    {
        Instance = this;
        // Copying the assigned material means the colour and cover setters change only this
        // instance and leave the shared material asset alone.
        cloudMat = new Material(cloudMat);
        commandBuffer = new CommandBuffer();
        commandBuffer.name = commandBufferName;
        GetComponent<Camera>().AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, commandBuffer);

        RebuildCommandBuffer();
    }

    private void RebuildCommandBuffer()
    {
        commandBuffer.Clear();
        commandBuffer.SetRenderTarget(clouds);
        var meshRenderer = cloudDome.GetComponent<MeshRenderer>();
        // Clears colour only, not depth, to fully transparent black before the dome is drawn.
        commandBuffer.ClearRenderTarget(false, true, new Color(0, 0, 0, 0));
        commandBuffer.DrawRenderer(meshRenderer, cloudMat);
    }
}
