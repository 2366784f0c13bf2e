// Stand-in for the Unity engine (UnityEngine): textures, render textures, sprites and image loading. Sizes and settings are kept; pixels are not.
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum TextureDimension
	{
		Cube = 4,
		Tex2DArray = 5
	}
}

namespace UnityEngine.Experimental.Rendering
{
	public enum DefaultFormat
	{
		LDR = 0
	}
}

namespace UnityEngine
{
	// Parsed by name from the game's data: all of Unity's names.
	public enum FilterMode
	{
		Point = 0,
		Bilinear = 1,
		Trilinear = 2
	}

	// Parsed by name from the game's data: all of Unity's names.
	public enum TextureWrapMode
	{
		Repeat = 0,
		Clamp = 1,
		Mirror = 2,
		MirrorOnce = 3
	}

	public enum TextureFormat
	{
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		ARGBHalf = 2
	}

	public enum RenderTextureReadWrite
	{
		Default = 0
	}

	public enum SpriteMeshType
	{
		Tight = 1
	}

	public class Texture : Object
	{
		public int width { get; set; }
		public int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; } = 1;
	}

	public sealed class Texture2D : Texture
	{
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// Pixel writes are dropped here, so GetPixels32 stays blank, unlike Unity, where it
		/// returns the pixels that were set.
		/// </summary>
		public void SetPixel(int x, int y, Color color) { }
		public void SetPixels(Color[] colors) { }
		public void SetPixels32(Color32[] colors) { }
		public void Apply() { }

		/// <summary>Blank pixels, one per texel.</summary>
		public Color32[] GetPixels32() => new Color32[width * height];
	}

	public sealed class Texture3D : Texture
	{
		public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
		{
			this.width = width;
			this.height = height;
		}

		public void SetPixel(int x, int y, int z, Color color) { }
		public void Apply() { }
	}

	public struct RenderTextureDescriptor
	{
		public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat)
		{
			this.width = width;
			this.height = height;
			dimension = default;
			useMipMap = false;
			volumeDepth = 1;
		}

		public int width { get; set; }
		public int height { get; set; }
		public TextureDimension dimension { get; set; }
		public bool useMipMap { get; set; }
		public int volumeDepth { get; set; }
	}

	public class RenderTexture : Texture
	{
		public static RenderTexture active { get; set; }

		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
		}

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
		public RenderTexture(int width, int height, int depth, DefaultFormat format) : this(width, height, depth) { }
		public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, 0) { dimension = desc.dimension; useMipMap = desc.useMipMap; }

		public TextureDimension dimension { get; set; }
		public bool useMipMap { get; set; }

		public void Release() { }
	}

	public static class ImageConversion
	{
		/// <summary>Takes the image's size from a PNG header; other data leaves the size as it was.</summary>
		public static bool LoadImage(this Texture2D tex, byte[] data)
		{
			if (data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
			{
				tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
				tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
			}
			// True is returned even for data that is not an image, while Unity returns false when
			// it cannot decode the data.
			return true;
		}
	}

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
			new Sprite { texture = texture, rect = rect };
	}
}
