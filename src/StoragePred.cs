/// <summary>
/// Returns true for storage that passes the test.
/// </summary>
public delegate bool StoragePred(IStorageProvider storage);
