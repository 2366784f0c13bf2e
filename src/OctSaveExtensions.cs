/// <summary>
/// Extension that flags a method whose name contains angle brackets.
/// </summary>
public static class OctSaveExtensions {
	private static char[] invalidChars = { '<', '>' };

	public static bool IsAnonymous(this System.Reflection.MethodInfo method) {
		return method.Name.IndexOfAny(invalidChars) >= 0;
	}
}
