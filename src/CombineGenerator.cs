/// <summary>
/// Joins the outputs of two child generators, optionally with a space between them, and falls back
/// to whichever side produced text.
/// </summary>
public class CombineGenerator : Generator
{
	public Generator left;
	public Generator right;
	public bool space = true;

	public override string Generate ()
	{
		var leftResult = this.left.Generate ();
		var rightResult = this.right.Generate ();

		// Both sides are generated before this check, and null or the literal "null" counts as no
		// text. For example, "Red" and "null" gives "Red", while "Red" and "Fox" gives "Red Fox".
		if (leftResult != null && leftResult != "null") {
			if (rightResult != null && rightResult != "null") {
				if (this.space) {
					return leftResult + " " + rightResult;
				}
				else {
					return leftResult + rightResult;
				}
			}
			else {
				return leftResult;
			}
		}
		else {
			return rightResult;
		}
	}

	public CombineGenerator (OctDatGlobalInitializer initializer) : base (initializer)
	{
	}
}
