// Stand-in for the operating system's recycle bin: a file sent to it is deleted.
using System.IO;

public static class RecycleBin
{
	public static void Send(string path) { File.Delete(path); }
}
