/*
 * Runs a full-screen pass with a material built from the given shader, after the camera's opaque
 * geometry. Before each render it gives the material the inverse of the view-projection matrix,
 * the camera's background colour, two fixed floats and the clouds texture. OnRenderImage then
 * blits the image through that material.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SkyboxRenderer : MonoBehaviour
{
    public Shader shader;
    public RenderTexture clouds;
    private Material material;
    private Camera cameraRef;

    private void Awake()
    {
        material = new Material(shader);
        cameraRef = GetComponent<Camera>();
    }

    private void OnPreRender()
    {
        var viewMatrix = cameraRef.worldToCameraMatrix;
        // Converts the projection to the graphics API's own convention. The false argument means
        // the target is not a render texture.
        var projectionMatrix = GL.GetGPUProjectionMatrix(cameraRef.projectionMatrix, false);
        var viewProjMatrix = projectionMatrix * viewMatrix;
        // Passes the inverse, which maps screen positions back into world space.
        material.SetMatrix("_ViewProjInv", viewProjMatrix.inverse);
        material.color = cameraRef.backgroundColor;
        material.SetFloat("_Radius", 128);
        material.SetFloat("_Buffer", 7f);
        material.SetTexture("_Clouds", clouds);
    }

    [ImageEffectOpaque]
    private void OnRenderImage(RenderTexture source, RenderTexture dest)
    {
        Graphics.Blit(source, dest, material);
    }
}
