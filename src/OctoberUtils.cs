using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Globalization;


// OctoberUtils.cs is a variety of utilities
// When patterns emerge to theme a block of them, they should be moved to their own file
public static class OctoberUtils
{
	public static HashSet<MethodBase> ignored = new HashSet<MethodBase>();
	/// <summary>
	/// Compiled out of builds without DEBUG, and even when present the body does nothing.
	/// </summary>
	[Conditional("DEBUG")]
	public static void Assert(bool expression)
	{
	}

	public static void ReleaseAssert(bool expression)
	{
		if (!expression)
			UnityEngine.Debug.LogWarning("Release Assert Failed");
	}


	public static bool CaseInsensitiveContains(this string text, string value,
		StringComparison stringComparison = StringComparison.CurrentCultureIgnoreCase)
	{
		return text.IndexOf(value, stringComparison) >= 0;
	}

	//=========================================================================================
	// Color
	//=========================================================================================
	public static Color WithAlpha(this Color color, float a)
	{
		return new Color(color.r, color.g, color.b, a);
	}
	public static Color ScaleAlpha(this Color color, float scale)
	{
		return new Color(color.r, color.g, color.b, color.a * scale);
	}
	/// <summary>
	/// Expects a five-character prefix such as "rgba(" before four comma separated values, e.g.
	/// "rgba(1,0.5,0,1)"; any other count returns an all-zero colour. A string shorter than five
	/// characters throws.
	/// </summary>
	public static Color ColorFromString(string from)
	{
		Color c = default(Color);
		//remove "rbga(" text from start and ")" from end and split values usinf ,
		if (from[4] == '(' && from[from.Length - 1] == ')')
		{
			string[] values = from.Substring(5, from.Length - 6).Split(',');

			if (values.Length == 4)
			{
				// Invariant culture so a decimal point parses the same on every locale.
				c.r = float.Parse(values[0], CultureInfo.InvariantCulture.NumberFormat);
				c.g = float.Parse(values[1], CultureInfo.InvariantCulture.NumberFormat);
				c.b = float.Parse(values[2], CultureInfo.InvariantCulture.NumberFormat);
				c.a = float.Parse(values[3], CultureInfo.InvariantCulture.NumberFormat);
			}
		}

		return c;
	}

	//=========================================================================================
	// Vector3
	//=========================================================================================
	public static Vector3 NegXNegZ(this Vector3 pos)
	{
		return new Vector3(Mathf.Floor(pos.x), pos.y, Mathf.Floor(pos.z));
	}
	public static Vector3 PosXNegZ(this Vector3 pos)
	{
		return new Vector3(Mathf.Ceil(pos.x), pos.y, Mathf.Floor(pos.z));
	}
	public static Vector3 PosXPosZ(this Vector3 pos)
	{
		return new Vector3(Mathf.Ceil(pos.x), pos.y, Mathf.Ceil(pos.z));
	}
	public static Vector3 NegXPosZ(this Vector3 pos)
	{
		return new Vector3(Mathf.Floor(pos.x), pos.y, Mathf.Ceil(pos.z));
	}

	public static Vector3 WithY(this Vector3 pos, float y)
	{
		return new Vector3(pos.x, y, pos.z);
	}

    /// <summary>
    /// Takes the "(x, y, z)" form; anything else returns Vector3.zero. An empty string throws.
    /// </summary>
    public static Vector3 VectorFromString(string from)
    {
        Vector3 v = default(Vector3);
        //remove "(" from start and ")" from end and split values using ,
        if (from[0] == '(' && from[from.Length-1] == ')')
        {
            string[] values = from.Substring(1, from.Length - 2).Split(',');

            if (values.Length == 3)
            {
                v.x = float.Parse(values[0], CultureInfo.InvariantCulture.NumberFormat);
                v.y = float.Parse(values[1], CultureInfo.InvariantCulture.NumberFormat);
                v.z = float.Parse(values[2], CultureInfo.InvariantCulture.NumberFormat);
            }
        }

        return v;
    }

    //=========================================================================================
    // Quaternion
    //=========================================================================================
    public static Quaternion UpLook(Vector3 up, Vector3 forward)
	{
		// Only looks like you can give me a dual orthogonal up vector
		// So take any forward, project it down to the desired up vector
		// That should ensure both the passed up vector and the resulting look forward vector are orthogonal
		// but still ensure they are both pointing in a similar direction
		forward = Vector3.Cross(Vector3.Cross(up, forward), up);
		// When forward is parallel to up the double cross product is zero and the look direction
		// is undefined.
		return Quaternion.LookRotation(forward, up);
	}



	//=========================================================================================
	// UI
	//=========================================================================================
	static List<UnityEngine.EventSystems.RaycastResult> uiResults = new List<UnityEngine.EventSystems.RaycastResult>();
	/// <summary>
	/// Bound to the EventSystem current when the class first loads, and reused with the results
	/// list on every call to avoid allocating per query.
	/// </summary>
	static UnityEngine.EventSystems.PointerEventData uiEventData = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
	public static bool ScreenPositionUnderUI(Vector3 pos)
	{
		uiEventData.position = pos;
		UnityEngine.EventSystems.EventSystem.current.RaycastAll(uiEventData, uiResults);
		return uiResults.Count > 0;
	}
}
