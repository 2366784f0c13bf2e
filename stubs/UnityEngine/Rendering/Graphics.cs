// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): draw calls, command buffers and GPU buffers. Nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum CameraEvent
	{
		BeforeImageEffectsOpaque = 12,
		AfterSkybox = 15,
		AfterImageEffects = 19
	}

	public struct RenderTargetIdentifier
	{
		/// <summary>
		/// The identifier ignores the ID or texture it is made from and is always the default
		/// value, unlike Unity, where it names that render target.
		/// </summary>
		public static implicit operator RenderTargetIdentifier(int nameID) => default;
		public static implicit operator RenderTargetIdentifier(Texture tex) => default;
	}

	public class CommandBuffer : IDisposable
	{
		public string name { get; set; }

		public void Clear() { }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
		public void SetRenderTarget(RenderTargetIdentifier rt) { }
		public void SetGlobalColor(int nameID, Color value) { }
		public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0) { }
		public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count) { }
		public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
		public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) { }
		public void Dispose() { }
	}
}

namespace UnityEngine
{
	[Flags]
	public enum ComputeBufferType
	{
		IndirectArguments = 256
	}

	public sealed class ComputeBuffer : IDisposable
	{
		public ComputeBuffer(int count, int stride) { }
		public ComputeBuffer(int count, int stride, ComputeBufferType type) { }

		public void SetData(Array data) { }
		public void Release() { }
		public void Dispose() { }
	}

	public class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest, Material mat) { }
		public static void CopyTexture(Texture src, Texture dst) { }
		public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) { }
		public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs) { }
	}

	public sealed class GL
	{
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
		/// <summary>
		/// The matrix is returned unchanged on every platform, while Unity adapts it to the
		/// conventions of the graphics API in use.
		/// </summary>
		public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
	}
}
