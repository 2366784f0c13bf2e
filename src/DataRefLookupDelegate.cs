/// <summary>
/// Looks up an object by string key; the result is untyped, so callers must cast.
/// </summary>
public delegate object DataRefLookupDelegate(string key);
