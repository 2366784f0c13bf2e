// The start: a short console program that does Unity's part for this game.
public static class Program
{
	public static int Main(string[] args)
	{
		return 0;
	}
}
