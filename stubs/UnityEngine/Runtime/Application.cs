// Stand-in for the Unity engine (UnityEngine): the running application (Application, LogType).
using System.IO;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		static string persistent, streaming;

		// The host or a test sets these; the defaults suit a bare run.
		public static string dataPath { get; set; } = Directory.GetCurrentDirectory().Replace('\\', '/');

		public static string streamingAssetsPath
		{
			get => streaming ?? dataPath + "/StreamingAssets";
			set => streaming = value;
		}

		// A writable folder, created when first asked for.
		public static string persistentDataPath
		{
			get
			{
				string path = persistent ?? Path.Combine(Path.GetTempPath(), "UnityPersistentData").Replace('\\', '/');
				Directory.CreateDirectory(path);
				return path;
			}
			set => persistent = value;
		}

		public static string version { get; set; } = "1.0";

		public static int targetFrameRate { get; set; } = -1;

		public static event LogCallback logMessageReceived;

		internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

		public static bool isQuitRequested { get; set; }

		public static void Quit() => isQuitRequested = true;
	}
}
