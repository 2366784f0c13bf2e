/*
 * Game time is kept as a TimeStamp, a double count of game seconds with arithmetic and
 * comparisons. A TimeFrame is a start stamp plus a count of hours, days or years, turned into
 * seconds through TimeManager's constants. Comparing a stamp against a frame asks whether that
 * much time has passed since the frame began. A TimeOfDay is a keyframe of hour, sun angle,
 * weather and lighting with its own blend. A Season groups those keyframes with ambient clips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

public struct TimeFrame : IOctDatFromString
{
	public enum Units
	{
		Hours,
		Days,
		Years
	}

	public TimeStamp from;

	public float count;

	public Units units;

	public static TimeFrame Zero;

	/// <summary>
	/// Builds an empty frame: count 0 in Days, anchored at the given stamp, so At() returns that
	/// stamp unchanged.
	/// </summary>
	public TimeFrame(TimeStamp at)
	{
		from = at;
		count = 0f;
		units = Units.Days;
	}

	public TimeFrame(TimeStamp from, float count, Units units)
	{
		this.from = from;
		this.count = count;
		this.units = units;
	}

	public TimeFrame(float count, Units units)
	{
		this.count = count;
		this.units = units;
		from = TimeStamp.Zero;
	}

	/// <summary>
	/// The last character picks the unit in either case, and the rest is parsed with the invariant
	/// culture. For example, "1.5h" gives count 1.5 in Hours. A string of length 0 or 1, or one
	/// with an unknown suffix, leaves the frame unchanged. A prefix that is not a number throws
	/// from float.Parse.
	/// </summary>
	public void FromString(string value)
	{
		if (value.Length <= 1)
		{
			return;
		}
		switch (value[value.Length - 1])
		{
		case 'h':
		case 'H':
			count = float.Parse(value.Substring(0, value.Length - 1), NumberFormatInfo.InvariantInfo);
			units = Units.Hours;
			break;
		case 'd':
		case 'D':
			count = float.Parse(value.Substring(0, value.Length - 1), NumberFormatInfo.InvariantInfo);
			units = Units.Days;
			break;
		case 'y':
		case 'Y':
			count = float.Parse(value.Substring(0, value.Length - 1), NumberFormatInfo.InvariantInfo);
			units = Units.Years;
			break;
		}
	}

	/// <summary>
	/// Example: 2 Days is 2 * 1440 = 2880. Years read SecondsPerYear on each call, so the result
	/// follows the current DaysPerYear game setting rather than the value when the frame was made.
	/// </summary>
	public float Seconds()
	{
		switch (units)
		{
		case Units.Hours:
			return count * TimeManager.SecondsPerHour;
		case Units.Days:
			return count * TimeManager.SecondsPerDay;
		case Units.Years:
			return count * TimeManager.SecondsPerYear;
		default:
			return 0f;
		}
	}

	/// <summary>
	/// The stamp at which the frame ends, as from plus the duration.
	/// </summary>
	public TimeStamp At()
	{
		return from + Seconds();
	}

	public static bool operator ==(TimeFrame lhs, TimeFrame rhs)
	{
		return lhs.Equals(rhs);
	}

	public static bool operator !=(TimeFrame lhs, TimeFrame rhs)
	{
		return !lhs.Equals(rhs);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is TimeFrame)
		{
			TimeFrame other = (TimeFrame)obj;
			return Equals(other);
		}
		return false;
	}

	public bool Equals(TimeFrame other)
	{
		// Floats and doubles are compared exactly, so frames that differ only by rounding are not
		// equal.
		return from == other.from && units == other.units && count == other.count;
	}

	public override int GetHashCode()
	{
		int num = 17;
		// Fields are mixed in a fixed order, so frames that are equal under Equals hash alike.
		num = num * 16777619 ^ from.GetHashCode();
		num = num * 16777619 ^ units.GetHashCode();
		return num * 16777619 ^ count.GetHashCode();
	}

	/// <summary>
	/// Units are not checked, so a zero-count frame at stamp 0 is zero whatever its units.
	/// </summary>
	public bool IsZero()
	{
		return from.value == 0.0 && count == 0f;
	}
}
public struct TimeStamp : IComparable<TimeStamp>
{
	public static TimeStamp Zero;

	/// <summary>
	/// Seconds of game time. TimeManager adds its offset before turning a stamp into hours, days or
	/// years.
	/// </summary>
	public double value { get; private set; }

	public TimeStamp(double value)
	{
		this.value = value;
	}

	public TimeStamp(float value)
	{
		this.value = value;
	}

	public static explicit operator TimeStamp(double value)
	{
		return new TimeStamp(value);
	}

	/// <summary>
	/// float.MaxValue converts to Zero rather than to a stamp of that size; the double conversion
	/// has no such case.
	/// </summary>
	public static explicit operator TimeStamp(float value)
	{
		if (value == float.MaxValue)
		{
			return Zero;
		}
		return new TimeStamp(value);
	}

	public static explicit operator float(TimeStamp value)
	{
		return (float)value.value;
	}

	public static explicit operator double(TimeStamp value)
	{
		return value.value;
	}

	public static TimeStamp operator +(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(left.value + right.value);
	}

	public static TimeStamp operator -(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(left.value - right.value);
	}

	public static TimeStamp operator /(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(left.value / right.value);
	}

	public static TimeStamp operator %(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(left.value % right.value);
	}

	public static TimeStamp operator *(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(left.value * right.value);
	}

	public static bool operator >(TimeStamp left, TimeStamp right)
	{
		return left.value > right.value;
	}

	public static bool operator >=(TimeStamp left, TimeStamp right)
	{
		return left.value >= right.value;
	}

	public static bool operator <(TimeStamp left, TimeStamp right)
	{
		return left.value < right.value;
	}

	public static bool operator <=(TimeStamp left, TimeStamp right)
	{
		return left.value <= right.value;
	}

	/// <summary>
	/// True when more than frame.Seconds() has passed since frame.from. Example: from 100 with 1h
	/// gives 60; a stamp of 170 has 70 elapsed, so it is true.
	/// </summary>
	public static bool operator >(TimeStamp stamp, TimeFrame frame)
	{
		return (stamp - frame.from).value > (double)frame.Seconds();
	}

	public static bool operator >=(TimeStamp stamp, TimeFrame frame)
	{
		return (stamp - frame.from).value >= (double)frame.Seconds();
	}

	public static bool operator <(TimeStamp stamp, TimeFrame frame)
	{
		return (stamp - frame.from).value < (double)frame.Seconds();
	}

	public static bool operator <=(TimeStamp stamp, TimeFrame frame)
	{
		return (stamp - frame.from).value <= (double)frame.Seconds();
	}

	/// <summary>
	/// These double and float overloads let callers add raw seconds, as in seconds += dt, without
	/// wrapping them in a stamp first.
	/// </summary>
	public static TimeStamp operator +(TimeStamp left, double right)
	{
		return new TimeStamp(left.value + right);
	}

	public static TimeStamp operator -(TimeStamp left, double right)
	{
		return new TimeStamp(left.value - right);
	}

	public static TimeStamp operator /(TimeStamp left, double right)
	{
		return new TimeStamp(left.value / right);
	}

	public static TimeStamp operator %(TimeStamp left, double right)
	{
		return new TimeStamp(left.value % right);
	}

	public static TimeStamp operator *(TimeStamp left, double right)
	{
		return new TimeStamp(left.value * right);
	}

	public static TimeStamp operator +(TimeStamp left, float right)
	{
		return new TimeStamp(left.value + (double)right);
	}

	public static TimeStamp operator -(TimeStamp left, float right)
	{
		return new TimeStamp(left.value - (double)right);
	}

	public static TimeStamp operator /(TimeStamp left, float right)
	{
		return new TimeStamp(left.value / (double)right);
	}

	public static TimeStamp operator %(TimeStamp left, float right)
	{
		return new TimeStamp(left.value % (double)right);
	}

	public static TimeStamp operator *(TimeStamp left, float right)
	{
		return new TimeStamp(left.value * (double)right);
	}

	public bool IsZero()
	{
		return value == 0.0;
	}

	public int CompareTo(TimeStamp other)
	{
		return value.CompareTo(other.value);
	}

	public static bool operator ==(TimeStamp lhs, TimeStamp rhs)
	{
		return lhs.Equals(rhs);
	}

	public static bool operator !=(TimeStamp lhs, TimeStamp rhs)
	{
		return !lhs.Equals(rhs);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is TimeStamp)
		{
			TimeStamp other = (TimeStamp)obj;
			return Equals(other);
		}
		return false;
	}

	public bool Equals(TimeStamp other)
	{
		return value == other.value;
	}

	public override int GetHashCode()
	{
		return value.GetHashCode();
	}

	public static TimeStamp Max(TimeStamp left, TimeStamp right)
	{
		return new TimeStamp(Math.Max(left.value, right.value));
	}

	/// <summary>
	/// t is clamped, so 1.5 returns right and -1 returns left.
	/// </summary>
	public static TimeStamp Lerp(TimeStamp left, TimeStamp right, float t)
	{
		return new TimeStamp(left.value + (right.value - left.value) * (double)Mathf.Clamp(t, 0f, 1f));
	}

	public override string ToString()
	{
		return value.ToString();
	}
}
public struct TimeOfDay
{
	public string name;

	/// <summary>
	/// SampleTOD picks the first keyframe whose hour is later than the current hour, so a season's
	/// list is read as rising hours within 0..24 that wrap past midnight.
	/// </summary>
	public float hour;

	public float sunRotation;

	public float temperature;

	public float precipitation;

	public LightEnvironment lighting;

	/// <summary>
	/// a drives hour, sun rotation, temperature and precipitation, while l drives the lighting and
	/// the name. The name switches to to.name only once l is above 0.5. Example for the sun: from
	/// 350 to 10 gives -340, which becomes 20, so a = 0.5 yields 360.
	/// </summary>
	public static TimeOfDay Lerp(TimeOfDay from, TimeOfDay to, float a, float l)
	{
		TimeOfDay result = default(TimeOfDay);
		result.name = ((l > 0.5f) ? to.name : from.name);
		result.hour = Mathf.Lerp(from.hour, to.hour, a);
		float num = to.sunRotation - from.sunRotation;
		if (num < -180f)
		{
			num += 360f;
		}
		result.sunRotation = from.sunRotation + num * Mathf.Clamp(a, 0f, 1f);
		result.temperature = Mathf.Lerp(from.temperature, to.temperature, a);
		result.precipitation = Mathf.Lerp(from.precipitation, to.precipitation, a);
		result.lighting = LightEnvironment.Lerp(from.lighting, to.lighting, l);
		return result;
	}
}
/// <summary>
/// TimeManager blends tods[i] of the current season with tods[i] of the next one by index. Each
/// season therefore needs at least as many entries, in the same order, as any season it blends
/// from.
/// </summary>
public class Season : OctDatGlobal
{
	public string name;

	public List<TimeOfDay> tods = new List<TimeOfDay>();

	public AudioClipHandle dayAmbient;

	public AudioClipHandle nightAmbient;

	public Season(OctDatGlobalInitializer initializer)
		: base(initializer)
	{
	}
}
