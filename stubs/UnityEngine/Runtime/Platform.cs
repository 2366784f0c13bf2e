// Stand-in for the Unity engine (UnityEngine): display and platform settings (Screen, Resolution, Cursor, QualitySettings, GUIUtility, Event); they remember what was set.
namespace UnityEngine
{
	public enum FullScreenMode
	{
		ExclusiveFullScreen = 0,
		FullScreenWindow = 1,
		MaximizedWindow = 2,
		Windowed = 3
	}

	public struct Resolution
	{
		int m_Width, m_Height, m_RefreshRate;

		public int width { get => m_Width; set => m_Width = value; }
		public int height { get => m_Height; set => m_Height = value; }
		public int refreshRate { get => m_RefreshRate; set => m_RefreshRate = value; }

		public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
	}

	public sealed class Screen
	{
		static Resolution current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

		public static int width => current.width;
		public static int height => current.height;
		public static Resolution currentResolution => current;
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

		// The display modes offered.
		public static Resolution[] resolutions => new[] {
			new Resolution { width = 1280, height = 720, refreshRate = 60 },
			new Resolution { width = 1600, height = 900, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 144 } };

		public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
		{
			// The new size takes effect here at once, while Unity applies a resolution change only
			// after the current frame.
			current = new Resolution { width = width, height = height, refreshRate = preferredRefreshRate > 0 ? preferredRefreshRate : current.refreshRate };
			fullScreenMode = fullscreenMode;
		}
	}

	public enum CursorLockMode
	{
		None = 0,
		Locked = 1,
		Confined = 2
	}

	public class Cursor
	{
		public static CursorLockMode lockState { get; set; }
		public static bool visible { get; set; } = true;
	}

	public enum ShadowQuality
	{
		Disable = 0,
		HardOnly = 1,
		All = 2
	}

	public enum ShadowResolution
	{
		Low = 0,
		Medium = 1,
		High = 2,
		VeryHigh = 3
	}

	public sealed class QualitySettings
	{
		public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
		public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
		public static int shadowCascades { get; set; } = 4;
		public static float shadowDistance { get; set; } = 150f;
		public static float shadowCascade2Split { get; set; } = 1f / 3f;
		public static int vSyncCount { get; set; } = 1;
	}

	public class GUIUtility
	{
		// The clipboard, kept in memory.
		public static string systemCopyBuffer { get; set; } = "";
	}

	public enum EventType
	{
		MouseDown = 0,
		MouseUp = 1,
		MouseMove = 2,
		MouseDrag = 3,
		KeyDown = 4,
		KeyUp = 5,
		ScrollWheel = 6,
		Repaint = 7,
		Layout = 8
	}

	// The IMGUI event being handled; whoever calls OnGUI may set it.
	public sealed class Event
	{
		public static Event current { get; set; } = new Event { type = EventType.Layout };

		public EventType type { get; set; }
	}
}
