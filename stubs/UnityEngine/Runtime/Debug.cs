// Stand-in for the Unity engine (UnityEngine): logging (Debug) to the console.
using System;

namespace UnityEngine
{
	public class Debug
	{
		// As in the Unity editor.
		public static bool isDebugBuild => true;

		/// <summary>
		/// Printed to the console, with errors going to standard error, where Unity writes to its
		/// log file instead.
		/// </summary>
		public static void Log(object message) => Write(message, LogType.Log, Console.Out);
		public static void LogWarning(object message) => Write(message, LogType.Warning, Console.Out);
		public static void LogError(object message) => Write(message, LogType.Error, Console.Error);

		public static void LogException(Exception exception)
		{
			string condition = exception.GetType().FullName + ": " + exception.Message;
			Console.Error.WriteLine(exception);
			Application.RaiseLog(condition, exception.StackTrace ?? "", LogType.Exception);
		}

		static void Write(object message, LogType type, System.IO.TextWriter writer)
		{
			string text = message == null ? "Null" : message.ToString();
			writer.WriteLine(text);
			Application.RaiseLog(text, Environment.StackTrace, type);
		}

		// Nothing is drawn.
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
	}
}
