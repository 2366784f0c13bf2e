/// <summary>
/// Base for want types that need a minimum size.
/// </summary>
public abstract class SizedWantType : WantType {
	// the size of the want completed.
	public int size { get; private set; }

	public SizedWantType(OctDatGlobalInitializer initializer) : base(initializer) {
	}
}
