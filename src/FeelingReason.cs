/// <summary>
/// A value that names why a feeling changed, either an Information or a text, and it can be built
/// implicitly from either. Two reasons are equal when both info and text match, and a reason equals
/// an Information when its info is that object; Equals(object) accepts a boxed FeelingReason or an
/// Information. The hash mixes in info when it is set and text otherwise. ToString gives info's
/// text form, or else text. The default value None has neither, so its ToString returns null.
/// </summary>
public struct FeelingReason
{
    public static FeelingReason None;


    public Information info { get; private set; }
    public string text { get; private set; }


    public static implicit operator FeelingReason(Information info)
    {
        return new FeelingReason() { info = info };
    }


    public static implicit operator FeelingReason(string text)
    {
        return new FeelingReason() { text = text };
    }


    public override bool Equals(object obj)
    {
        {
            var formattertypedObj = obj as FeelingReason?;
            if (formattertypedObj != null)
                return Equals(formattertypedObj.Value);
        }
        {
            var other = obj as Information;
            if (other != null)
                return Equals(other);
        }
        return false;
    }


    public bool Equals(FeelingReason other)
    {
        return info == other.info && text == other.text;
    }


    public bool Equals(Information info)
    {
        return this.info == info;
    }


    public static bool operator ==(FeelingReason lhs, FeelingReason rhs)
    {
        return lhs.Equals(rhs);
    }

    public static bool operator ==(FeelingReason lhs, Information rhs)
    {
        return lhs.Equals(rhs);
    }

    public static bool operator !=(FeelingReason lhs, FeelingReason rhs)
    {
        return !lhs.Equals(rhs);
    }

    public static bool operator !=(FeelingReason lhs, Information rhs)
    {
        return !lhs.Equals(rhs);
    }


    public override int GetHashCode()
    {
        int hash = 17;
        if (info != null)
            hash = hash * 16777619 ^ info.GetHashCode();
        else if (text != null)
            hash = hash * 16777619 ^ text.GetHashCode();
        return hash;
    }


    public override string ToString()
    {
        if (info != null)
            return info.ToString();
        return text;
    }
}
