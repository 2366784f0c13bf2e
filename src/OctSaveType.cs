public enum OctSaveType
{
	/// <summary>
	/// None is 0, so a fresh type info reads as not yet classified. The values run on from 0
	/// without gaps: OctSaveSerializer indexes its serializer table by them.
	/// </summary>
	None,
	Unknown,
	Int,
	Float,
	Bool,
	Byte,
	Double,
	String,
	TilePos,
	QtrTilePos,
	Rotator,
	Vector3,
	Color,
	TimeStamp,
	Enum,
	Struct,
	Array,
	List,
	Set,
	Dictionary,
	OctDatGlobal,
	DataRef,
	Type,
	Delegate,
	Object
}
