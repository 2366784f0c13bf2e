/// <summary>
/// Search record for one tile: Open stores predecessor, costs, query stamp and linker, sets
/// totalCost = fromCost + toCost (3 + 4 = 7) and marks it open; Close only clears open.
/// </summary>
public struct PathNode
{
	public TilePos from;

	public TilePos pos;

	public float toCost;

	public float fromCost;

	public float totalCost;

	public int query;

	public INavigationCellLinker linker;

	public bool open;

	public void Open(TilePos from, float toCost, float fromCost, int query, INavigationCellLinker linker = null)
	{
		this.from = from;
		this.toCost = toCost;
		this.fromCost = fromCost;
		totalCost = fromCost + toCost;
		this.query = query;
		this.linker = linker;
		open = true;
	}

	public void Close()
	{
		open = false;
	}
}
