/// <summary>
/// Base for text generators loaded as global data objects. Each instance not built for defaults
/// registers itself with GeneratorManager, and SingularAndPlural turns one generated name into a
/// singular form and a plural form prefixed with "The".
/// </summary>
public abstract class Generator : OctDatGlobal
{
	public abstract string Generate ();

	public Generator (OctDatGlobalInitializer initializer) : base (initializer)
	{
		if (!initializer.forDefaults) {
			Manager<GeneratorManager>.Instance.AddGenerator (this);
		}
	}

	/// <summary>
	/// Words written as "singular/plural" supply both forms; other words repeat as they are, and
	/// only a plain last word gets "s". "Iron Wolf/Wolves" gives "Iron Wolf" and "The Iron Wolves",
	/// while "Iron Bear" gives "Iron Bear" and "The Iron Bears".
	/// </summary>
	public void SingularAndPlural(out string singularName, out string pluralName) {
		singularName = null;
		pluralName = "The ";

		string result = this.Generate ();
		if (result.Contains ("/")) {
			var split = result.Split (' ');
			for (int i = 0; i < split.Length; ++i) {
				string name = split [i];
				string singular;
				string plural;
				if (name.Contains ("/")) {
					var splitName = name.Split ('/');
					singular = splitName [0];
					plural = splitName [1];
				}
				else {
					singular = name;
					if (i < split.Length - 1) {
						plural = name;
					}
					else {
						plural = name + "s";
					}
				}

				singularName += singular;
				pluralName += plural;

				if (i < split.Length - 1) {
					singularName += " ";
					pluralName += " ";
				}
			}
		}
		else {
			singularName += result;
			pluralName += result + "s";
		}
	}
}
