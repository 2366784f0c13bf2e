/// <summary>
/// Void callback delegate invoked with one InstancedItem and returning no result.
/// </summary>
public delegate void InstancedItemCallback(InstancedItem item);
