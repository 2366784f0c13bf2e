// Stand-in for the Unity engine (UnityEngine): Camera. Nothing is drawn; settings are kept, and the screen/world conversions are a plain perspective projection from the camera's transform, fieldOfView and the Screen size.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		SolidColor = 2
	}

	public sealed class Camera : Behaviour
	{
		public RenderTexture targetTexture { get; set; }
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float orthographicSize { get; set; } = 5f;
		public Color backgroundColor { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

		float aspect => (float)Screen.width / Screen.height;
		float tanHalfFov => (float)Math.Tan(fieldOfView * Math.PI / 360.0);

		/// <summary>OpenGL-style perspective matrix from fieldOfView, the screen aspect and the clip planes.</summary>
		public Matrix4x4 projectionMatrix
		{
			get
			{
				float n = nearClipPlane, f = farClipPlane;
				return new Matrix4x4 { m00 = 1f / (aspect * tanHalfFov), m11 = 1f / tanHalfFov, m22 = -(f + n) / (f - n), m23 = -2f * f * n / (f - n), m32 = -1f };
			}
		}

		/// <summary>World to camera space; camera space looks down -z, as in Unity.</summary>
		public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

		public void Render() { }
		public void RenderWithShader(Shader shader, string replacementTag) { }
		public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }

		/// <summary>Screen pixels (x, y) and z = distance in front of the camera.</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = WorldToViewportPoint(position);
			return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float x = local.x / (local.z * tanHalfFov * aspect), y = local.y / (local.z * tanHalfFov);
			return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, local.z);
		}

		/// <summary>The point at distance z in front of the camera under the screen point (x, y).</summary>
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			float x = position.x / Screen.width * 2f - 1f, y = position.y / Screen.height * 2f - 1f, z = position.z;
			return transform.position + transform.rotation * new Vector3(x * tanHalfFov * aspect * z, y * tanHalfFov * z, z);
		}

		/// <summary>A ray from the near plane through the screen point.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 origin = ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			return new Ray(origin, origin - transform.position);
		}
	}
}
