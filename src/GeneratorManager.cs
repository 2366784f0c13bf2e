/*
 * Keeps the generators that Generator constructors register, in a list excluded from saving.
 */
using System.Collections.Generic;

public class GeneratorManager : Manager<GeneratorManager>
{
	public void AddGenerator(Generator generator) {
		this.generators.Add (generator);
	}

	public void RemoveGenerator(Generator generator) {
		this.generators.Remove (generator);
	}

	[OctSaveIgnoreField]
	private List<Generator> generators = new List<Generator>();
}
