/*
 * Turns a graph of game objects into a save stream, and holds the reader-side hooks that run after
 * loading. OctSaveWriter walks the graph: GetOrAssignObjectId gives each reachable reference
 * object an integer id and queues it. Serialize then drains that queue in three passes (object
 * bodies, creation records, delegate records), and the queue may keep growing while it is drained.
 * The abstract Serialize* methods define the output format: OctSaveWriterDebug renders indented
 * text, and OctSaveWriterBin writes byte-coded records tagged from ByteCode. Per-type metadata
 * from OctSaveManager.GetTypeInfo decides which branch each value takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Per-type metadata the writer consults. saveType selects the serialization branch, and
/// serializedName is the text written wherever a type is recorded. fieldsToSave is walked in list
/// order for classes and structs, so its order is the order members appear in the output.
/// </summary>
public class OctSaveTypeInfo
{
	public Type type;
	public OctSaveType saveType;
	public ConstructorInfo constructor;
	public string serializedName;
	/// <summary>
	/// Field metadata keyed by string, kept beside the ordered fieldsToSave list; OctSaveWriter
	/// reads only fieldsToSave and never touches this dictionary.
	/// </summary>
	public Dictionary<string, OctSaveFieldInfo> fieldsToLoad = new Dictionary<string, OctSaveFieldInfo>();
	public List<OctSaveFieldInfo> fieldsToSave = new List<OctSaveFieldInfo>();
	public bool loadedCall;
	public bool postLoadCall;
}

public class OctSaveSerializer
{
	/// <summary>
	/// One-byte tags for the binary format. OctSaveWriterBin casts each value to byte and writes it
	/// before the payload it introduces, so every value must stay within 0..255. Renumbering a
	/// value changes the meaning of every stream already written.
	/// </summary>
	protected enum ByteCode : int
	{
		// Metadata
		ObjectsOffset = 0,
		// Tags
		Member = 1,
		// Type Info
		Enum = 2,
		String = 3,
		Int = 4,
		Float = 5,
		Bool = 6,
		ObjRef = 7,
		Type = 8,
		Null = 9,
		OctDatGlobal = 10,
		DataRef = 11,
		BeginArray = 12,
		EndArray = 13,
		BeginStruct = 14,
		EndStruct = 15,
		BeginObj = 16,
		EndObj = 17,
		BeginCreateObj = 18,
		EndCreateObj = 19,
		Byte = 20,
		Versions = 21,
		Double = 22,
		TilePos = 23,
		Vector3 = 24,
		Rotator = 25,
		Color = 26,
		QtrTilePos = 27,
		TimeStamp = 28,
	};
}

public abstract class OctSaveWriter : OctSaveSerializer
{
	/// <summary>
	/// Holds objects that have an id and still need a body and a creation record. Serialize indexes
	/// into it with counters rather than foreach, because serializing one object can append more.
	/// </summary>
	public List<object> queue { get; private set; } = new List<object>();
	/// <summary>
	/// Holds delegates with ids that get a creation record in the final pass; an anonymous
	/// single-cast delegate gets an id but is never added here.
	/// </summary>
	public List<Delegate> delegateQueue { get; private set; } = new List<Delegate>();
	protected SaveWriterPhase phase { get; private set; }
	public int serialized { get; private set; }
	public int creations { get; private set; }
	public int delegates { get; private set; }

	/// <summary>
	/// Ids are handed out in order from nextId, starting at 0. Lookups use each key's Equals and
	/// GetHashCode, so two objects that compare equal share one id.
	/// </summary>
	protected Dictionary<object, int> objectIds = new Dictionary<object, int>();
	private int nextId;

	/// <summary>
	/// Every array passed through Serialize(object, info) is recorded here; as a set, an array seen
	/// twice is stored once.
	/// </summary>
	protected HashSet<Array> arrays = new HashSet<Array>();

	/// <summary>
	/// Dispatch table indexed by (int)OctSaveType and sized to the number of enum values, which
	/// assumes the values run contiguously from 0. Slots left null fall through to the explicit
	/// checks in Serialize.
	/// </summary>
	private Action<object>[] serializers = new Action<object>[Enum.GetValues(typeof(OctSaveType)).Length];

	public OctSaveWriter()
	{
		serializers[(int)OctSaveType.Int] = SerializeInt;
		serializers[(int)OctSaveType.Float] = SerializeFloat;
		serializers[(int)OctSaveType.Bool] = SerializeBool;
		serializers[(int)OctSaveType.Byte] = SerializeByte;
		serializers[(int)OctSaveType.Double] = SerializeDouble;
		serializers[(int)OctSaveType.String] = SerializeString;
		serializers[(int)OctSaveType.TilePos] = SerializeTilePos;
		serializers[(int)OctSaveType.QtrTilePos] = SerializeQtrTilePos;
		serializers[(int)OctSaveType.Rotator] = SerializeRotator;
		serializers[(int)OctSaveType.Vector3] = SerializeVector3;
		serializers[(int)OctSaveType.Color] = SerializeColor;
		serializers[(int)OctSaveType.TimeStamp] = SerializeTimeStamp;
	}

	public virtual void Open(Stream stream)
	{
	}

	public virtual void Close()
	{
	}

	/// <summary>
	/// Returns an existing id, or assigns the next one and schedules the object. Example: a fresh
	/// writer given A, then B, then A returns 0, 1, 0, and A and B land in queue once each.
	/// Delegates never enter queue: a multicast delegate first registers each part, a single
	/// named-method delegate is queued for the delegate pass and pulls its target into the graph,
	/// and an anonymous one only gets an id.
	/// </summary>
	public int GetOrAssignObjectId(object obj)
	{
		int id;
		if (!objectIds.TryGetValue(obj, out id))
		{
			id = nextId++;
			objectIds.Add(obj, id);

			var del = obj as Delegate;
			if (del != null)
			{
				// Add delegate to list to be created before the main data loads
				var delegates = del.GetInvocationList();
				if (delegates.Length > 1)
				{
					// Recursing before adding del to delegateQueue puts each part ahead of the
					// combined delegate in the delegate pass, even though the parts' ids are
					// higher than del's.
					foreach (var subDel in delegates)
					{
						GetOrAssignObjectId(subDel);
					}
					delegateQueue.Add(del);
				}
				else if (!del.Method.IsAnonymous())
				{
					// Only add hooks to save data if they have a valid delegate method
					delegateQueue.Add(del);

					// Handle Target
					if (!del.Method.IsStatic)
					{
						// A target that is a Unity object or marked IOctSaveIgnore is left out of
						// the graph. The delegate is still queued, and SerializeCreateObject later
						// writes it as Invalid by the same test.
						var type = del.Target.GetType();
						var obj2 = del.Target;
						if (typeof(UnityEngine.Object).IsAssignableFrom(type))
						{
							type = null;
							obj2 = null;
						}
						else if (typeof(IOctSaveIgnore).IsAssignableFrom(type))
						{
							type = null;
							obj2 = null;
						}
						if (obj2 != null)
						{
							// Recursion queues the target as a normal object, giving it a body and
							// a creation record.
							GetOrAssignObjectId(obj2);
						}
					}
				}
			}
			else
			{
				// Non-delegate objects
				queue.Add(obj);
			}
		}
		return id;
	}

	/// <summary>
	/// Writes the whole stream in a fixed order: versions, an objects-offset placeholder, every
	/// object body, the patched offset, one creation record per object, then one record per
	/// delegate. Each loop compares its counter with the live Count, so an object newly referenced
	/// while a body is written is handled in the same pass. Objects must be registered through
	/// GetOrAssignObjectId beforehand; otherwise only the header is written.
	/// </summary>
	public void Serialize()
	{
		phase = SaveWriterPhase.SerializeObjects;

		SerializeVersions();
		SerializeObjectsOffset();

		serialized = 0;
		while (serialized < queue.Count)
		{
			var obj = queue[serialized];
			SerializeObject(obj, Manager<OctSaveManager>.Instance.GetTypeInfo(obj.GetType()));
			serialized++;
		}

		// Patching happens before any creation record is written, so the stored offset is the
		// position where that section begins.
		UpdateObjectsOffset();

		phase = SaveWriterPhase.CreateObjects;

		// For non-delegate objects SerializeCreateObject writes only type and id, so queue does
		// not grow during this pass.
		creations = 0;
		while (creations < queue.Count)
		{
			var obj = queue[creations];
			SerializeCreateObject(obj, Manager<OctSaveManager>.Instance.GetTypeInfo(obj.GetType()));
			creations++;
		}

		phase = SaveWriterPhase.CreateDelegates;

		// A delegate reached during this pass without an id is written inline by Serialize rather
		// than appended here; see the phase check there.
		delegates = 0;
		while (delegates < delegateQueue.Count)
		{
			var del = delegateQueue[delegates];
			SerializeCreateObject(del, Manager<OctSaveManager>.Instance.GetTypeInfo(del.GetType()));
			delegates++;
		}
	}

	/// <summary>
	/// Writes the record that lets an object be constructed: type and id for every object, plus
	/// rebuild data for delegates. A multicast delegate stores its parts as Targets. A static
	/// method stores its declaring Type and Method name, and an instance method stores its Target
	/// object and Method name. An anonymous method, or a target or declaring type that is a Unity
	/// object or IOctSaveIgnore, is stored as Invalid.
	/// </summary>
	public void SerializeCreateObject(object obj, OctSaveTypeInfo info)
	{
		int id = objectIds[obj];
		SerializeBeginCreateObject(info, id);
		if (info.saveType == OctSaveType.Delegate)
		{
			var del = (Delegate)obj;
			var dels = del.GetInvocationList();
			if (dels.Length > 1)
			{
				SerializeMember("Targets");
				// Each part goes through SerializeArray and so through Serialize, which writes
				// parts registered earlier as references.
				SerializeArray(dels);
			}
			else if (del.Method.IsAnonymous())
			{
				SerializeMember("Invalid");
			}
			else
			{
				Type type = null;
				object obj2 = null;
				if (del.Method.IsStatic)
				{
					type = del.Method.DeclaringType;
				}
				else
				{
					type = del.Target.GetType();
					obj2 = del.Target;
				}
				if (typeof(UnityEngine.Object).IsAssignableFrom(type))
				{
					type = null;
					obj2 = null;
				}
				else if (typeof(IOctSaveIgnore).IsAssignableFrom(type))
				{
					type = null;
					obj2 = null;
				}
				if (obj2 == null)
				{
					if (type != null)
					{
						SerializeMember("Type");
						SerializeType(Manager<OctSaveManager>.Instance.GetTypeInfo(type));
						SerializeMember("Method");
						SerializeString(del.Method.Name);
					}
					else
					{
						SerializeMember("Invalid");
					}
				}
				else
				{
					SerializeMember("Target");
					// For a reference-type target, this writes a reference to the id the target
					// got in GetOrAssignObjectId.
					Serialize(obj2);
					SerializeMember("Method");
					SerializeString(del.Method.Name);
				}
			}
		}
		SerializeEndCreateObject(info);
	}

	/// <summary>
	/// Writes an object body: a begin record with type and id, the members, then an end record.
	/// Lists and sets are copied into a typed array under Items, and dictionaries into Keys and
	/// Values arrays; other objects write each field in fieldsToSave. Delegates get an empty body,
	/// since their content lives in their creation record. obj must already have an id, or the
	/// dictionary indexer throws.
	/// </summary>
	public void SerializeObject(object obj, OctSaveTypeInfo info)
	{
		int id = objectIds[obj];
		SerializeBeginObject(info, id);
		if (info.saveType != OctSaveType.Delegate)
		{
			if (info.saveType == OctSaveType.List)
			{
				var list = (System.Collections.IList)obj;
				SerializeMember("Items");
				// The element type comes from the first generic argument, so this branch expects a
				// generic list such as List<T>.
				var items = Array.CreateInstance(info.type.GenericTypeArguments[0], list.Count);
				list.CopyTo(items, 0);
				SerializeArray(items);
			}
			else if (info.saveType == OctSaveType.Set)
			{
				SerializeMember("Items");
				var gen = info.type.GenericTypeArguments;
				// Count and CopyTo(T[]) are found by reflection because the set is known only as
				// object here.
				var countProp = info.type.GetProperty("Count");
				var items = Array.CreateInstance(gen[0], (int)countProp.GetValue(obj));
				var copyToMethod = info.type.GetMethod("CopyTo", new Type[] { items.GetType() });
				copyToMethod.Invoke(obj, new object[] { items });
				SerializeArray(items);
			}
			else if (info.saveType == OctSaveType.Dictionary)
			{
				var gen = info.type.GenericTypeArguments;
				var dict = (System.Collections.IDictionary)obj;
				SerializeMember("Keys");
				var keys = Array.CreateInstance(gen[0], dict.Keys.Count);
				dict.Keys.CopyTo(keys, 0);
				SerializeArray(keys);
				SerializeMember("Values");
				// The values reuse the variable. Both arrays follow the collection's own
				// enumeration order, which for Dictionary<TKey,TValue> pairs index i of Keys with
				// index i of Values.
				keys = Array.CreateInstance(gen[1], dict.Values.Count);
				dict.Values.CopyTo(keys, 0);
				SerializeArray(keys);
			}
			else
			{
				// When a field has a default, a value equal to it is omitted, and so are empty
				// arrays, lists, sets and dictionaries; with no default, only null is omitted.
				// Example: an int field with default 0 holding 0 writes nothing, while holding 5
				// writes the member name and 5.
				foreach (var field in info.fieldsToSave)
				{
					var value = field.getter(obj);
					if (field.defaultValue != null)
					{
						if (value != null && value.Equals(field.defaultValue))
						{
							continue;
						}
						else if (value != null)
						{
							switch (field.typeInfo.saveType)
							{
							case OctSaveType.Array:
								if (((Array)value).Length == 0)
								{
									continue;
								}
								break;
							case OctSaveType.List:
								if (((System.Collections.IList)value).Count == 0)
								{
									continue;
								}
								break;
							case OctSaveType.Set:
								if ((int)field.field.FieldType.GetProperty("Count").GetValue(value) == 0)
								{
									continue;
								}
								break;
							case OctSaveType.Dictionary:
								if ((int)field.field.FieldType.GetProperty("Count").GetValue(value) == 0)
								{
									continue;
								}
								break;
							}
						}
					}
					else if (value == null)
					{
						continue;
					}
					SerializeMember(field.field.Name);
					// Null reaches this point only when the field has a non-null default, so the
					// explicit NULL records that the value differs from that default.
					if (value == null)
					{
						SerializeNull();
					}
					else
					{
						Serialize(value);
					}
				}
			}
		}
		SerializeEndObject();
	}

	/// <summary>
	/// Writes a value-type instance inline between struct markers, optionally preceded by its type
	/// record. Skipping rules: a default-equal value is omitted when a default exists; with no
	/// default, null and empty collections are omitted.
	/// </summary>
	public void SerializeStruct<T>(T str, OctSaveTypeInfo info, bool serializeType = false)
	{
		SerializeBeginStruct();
		// OctSaveWriterBin passes true for struct items in arrays whose element type is not itself
		// a struct type.
		if (serializeType)
		{
			SerializeType(info);
		}
		foreach (var field in info.fieldsToSave)
		{
			var value = field.getter(str);
			if (field.defaultValue != null)
			{
				if (value != null && value.Equals(field.defaultValue))
				{
					continue;
				}
			}
			else if (value == null)
			{
				continue;
			}
			else
			{
				switch (field.typeInfo.saveType)
				{
				case OctSaveType.Array:
					if (((Array)value).Length == 0)
					{
						continue;
					}
					break;
				case OctSaveType.List:
					if (((System.Collections.IList)value).Count == 0)
					{
						continue;
					}
					break;
				case OctSaveType.Set:
					if ((int)field.field.FieldType.GetProperty("Count").GetValue(value) == 0)
					{
						continue;
					}
					break;
				case OctSaveType.Dictionary:
					if ((int)field.field.FieldType.GetProperty("Count").GetValue(value) == 0)
					{
						continue;
					}
					break;
				}
			}
			SerializeMember(field.field.Name);
			if (value == null)
			{
				SerializeNull();
			}
			else
			{
				Serialize(value);
			}
		}
		SerializeEndStruct();
	}

	/// <summary>
	/// Looks up type info from the runtime type, so obj must not be null here; the callers shown
	/// route null values to SerializeNull first.
	/// </summary>
	public void Serialize(object obj)
	{
		Serialize(obj, Manager<OctSaveManager>.Instance.GetTypeInfo(obj.GetType()));
	}

	/// <summary>
	/// Dispatch order: table serializers, enums and structs are tried before the null check, then
	/// arrays, globals, data references and types; anything else becomes an object reference.
	/// Example: a List&lt;int&gt; field reaches the last branch and writes only a reference id,
	/// while its contents are written once in its own queued body.
	/// </summary>
	public void Serialize(object obj, OctSaveTypeInfo info)
	{
		var serializer = serializers[(int)info.saveType];
		if (serializer != null)
		{
			serializer(obj);
			return;
		}
		if (info.saveType == OctSaveType.Enum)
		{
			SerializeEnum(obj);
			return;
		}
		if (info.saveType == OctSaveType.Struct)
		{
			SerializeStruct(obj, info);
			return;
		}
		if (obj == null)
		{
			SerializeNull();
			return;
		}
		if (info.saveType == OctSaveType.Array)
		{
			var array = obj as Array;
			// Arrays are written inline at each occurrence, not as references, so one array stored
			// in two fields is written twice.
			arrays.Add(array);
			SerializeArray(array);
			return;
		}
		if (info.saveType == OctSaveType.OctDatGlobal)
		{
			SerializeOctDatGlobal(obj as OctDatGlobal);
			return;
		}
		if (info.saveType == OctSaveType.DataRef)
		{
			SerializeDataReference((IOctSaveAsDataRef)obj);
			return;
		}
		if (info.saveType == OctSaveType.Type)
		{
			SerializeType(info);
			return;
		}
		bool serializeRef = true;
		// A delegate may be owned by the instance it refers to. If
		// the delegate is serialized after the instance then the
		// delegate reference will fail to load. Serializing a
		// reference to the delegate now ensures that it's loaded
		// before the instance is constructed.
		if (phase == SaveWriterPhase.CreateDelegates && info.saveType == OctSaveType.Delegate)
		{
			// During the delegate pass, a delegate without an id is given one and its creation
			// record is written inline in place of a reference. A delegate that already has an id
			// is still written as a reference.
			if (!objectIds.ContainsKey(obj))
			{
				objectIds.Add(obj, nextId++);
				SerializeCreateObject(obj, info);
				serializeRef = false;
			}
		}
		if (serializeRef)
		{
			SerializeObjectReference(obj);
		}
	}

	public void SerializeObjectReference(object obj)
	{
		// Registers obj if it is new, which may queue it, then writes its id.
		SerializeObjectReference(GetOrAssignObjectId(obj));
	}

	public abstract void SerializeMember(string name);
	public abstract void SerializeEnum(object obj, OctSaveTypeInfo info = null, bool serializeType = false);
	public abstract void SerializeInt(object obj);
	public abstract void SerializeFloat(object obj);
	public abstract void SerializeBool(object obj);
	public abstract void SerializeByte(object obj);
	public abstract void SerializeDouble(object obj);
	public abstract void SerializeString(object obj);
	public abstract void SerializeTilePos(object obj);
	public abstract void SerializeQtrTilePos(object obj);
	public abstract void SerializeRotator(object obj);
	public abstract void SerializeVector3(object obj);
	public abstract void SerializeColor(object obj);
	public abstract void SerializeTimeStamp(object obj);
	public abstract void SerializeObjectReference(int id);
	public abstract void SerializeNull();
	public abstract void SerializeType(OctSaveTypeInfo typeInfo);
	public abstract void SerializeOctDatGlobal(OctDatGlobal @global);
	public abstract void SerializeDataReference(IOctSaveAsDataRef data);
	public abstract void SerializeArray(Array array);
	public abstract void SerializeBeginStruct();
	public abstract void SerializeEndStruct();
	public abstract void SerializeVersions();
	public abstract void SerializeObjectsOffset();
	public abstract void UpdateObjectsOffset();
	public abstract void SerializeBeginObject(OctSaveTypeInfo typeInfo, int id);
	public abstract void SerializeEndObject();
	public abstract void SerializeBeginCreateObject(OctSaveTypeInfo typeInfo, int id);
	public abstract void SerializeEndCreateObject(OctSaveTypeInfo typeInfo);
}

/// <summary>
/// Renders the stream as indented text for inspection: objects in braces, structs in parentheses,
/// arrays and delegate records in brackets, each nesting level one tab deeper. Header records and
/// the offset patch are no-ops here.
/// </summary>
public class OctSaveWriterDebug : OctSaveWriter
{
	/// <summary>
	/// Arrays longer than this print only their first 100 items and then an ellipsis line. Example:
	/// 150 items print items 1 to 100, then "...".
	/// </summary>
	const int ArrayLimit = 100;

	int indent;
	StreamWriter writer;

	public override void Open(Stream stream)
	{
		base.Open(stream);
		// Uses a 64 KB buffer, so Close must be called or buffered text is lost.
		writer = new StreamWriter(stream, System.Text.Encoding.Default, 65536);
	}

	public override void Close()
	{
		writer.Close();
	}

	/// <summary>
	/// Writes indentation and the label; the value writer that follows completes the line, so each
	/// member must be followed by exactly one value write.
	/// </summary>
	public override void SerializeMember(string name)
	{
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write(name + ": ");
	}

	/// <summary>
	/// The type prefix is used only when serializeType is set, and info must be non-null in that
	/// case.
	/// </summary>
	public override void SerializeEnum(object obj, OctSaveTypeInfo info = null, bool serializeType = false)
	{
		if (serializeType)
		{
			writer.Write(info.serializedName + "." + obj.ToString() + "\n");
		}
		else
		{
			writer.Write(obj.ToString() + "\n");
		}
	}

	public override void SerializeInt(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeFloat(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeBool(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeByte(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeDouble(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeString(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeTilePos(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeQtrTilePos(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeRotator(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeVector3(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeColor(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeTimeStamp(object obj)
	{
		writer.Write(obj.ToString() + "\n");
	}

	public override void SerializeObjectReference(int id)
	{
		writer.Write("OCTSAVEREF<" + id + ">\n");
	}

	public override void SerializeOctDatGlobal(OctDatGlobal obj)
	{
		// An OctDatGlobal can be saved only by id; a null id throws OctSaveException instead of
		// writing a record.
		if (obj.id == null)
		{
			throw new OctSaveException("Saving reference to OctDatGlobal that isn't addressable!");
		}
		writer.Write("OCTDAT<" + obj.id + ">\n");
	}

	public override void SerializeDataReference(IOctSaveAsDataRef data)
	{
		var type = data.DataRefType();
		writer.Write("DATAREF<" + type.Name + ", " + data.DataRefKey() + ">\n");
	}

	public override void SerializeNull()
	{
		writer.Write("NULL\n");
	}

	public override void SerializeType(OctSaveTypeInfo typeInfo)
	{
		writer.Write("TYPE<" + typeInfo.serializedName + ">\n");
	}

	public override void SerializeArray(Array array)
	{
		var type = array.GetType().GetElementType();
		var info = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
		writer.Write("[\n");
		indent++;
		int itr = 0;
		foreach (var item in array)
		{
			// The indent is written before the limit test, so the ellipsis line sits at item
			// depth.
			for (int i = 0; i < indent; i++)
			{
				writer.Write("\t");
			}
			if (++itr > ArrayLimit)
			{
				writer.Write("...\n");
				break;
			}
			if (item == null)
			{
				SerializeNull();
			}
			else
			{
				Serialize(item);
			}
		}
		indent--;
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write("]\n");
	}

	public override void SerializeBeginStruct()
	{
		writer.Write("(\n");
		indent++;
	}

	public override void SerializeEndStruct()
	{
		indent--;
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write(")\n");
	}

	public override void SerializeBeginObject(OctSaveTypeInfo typeInfo, int id)
	{
		// Type and id go on their own lines, one level deeper than the opening brace.
		writer.Write("{\n");
		indent++;
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write("OctSaveType:" + typeInfo.serializedName + "\n");
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write("OctSaveID:" + id + "\n");
	}

	public override void SerializeEndObject()
	{
		indent--;
		for (int i = 0; i < indent; i++)
		{
			writer.Write("\t");
		}
		writer.Write("}\n");
	}

	public override void SerializeBeginCreateObject(OctSaveTypeInfo typeInfo, int id)
	{
		// Non-delegate creation records produce no text. Begin and end are gated by the same test,
		// which keeps indent balanced.
		if (typeInfo.saveType == OctSaveType.Delegate)
		{
			writer.Write("[\n");
			indent++;
			for (int i = 0; i < indent; i++)
			{
				writer.Write("\t");
			}
			writer.Write("OctSaveType:" + typeInfo.serializedName + "\n");
			for (int i = 0; i < indent; i++)
			{
				writer.Write("\t");
			}
			writer.Write("OctSaveID:" + id + "\n");
		}
	}

	public override void SerializeEndCreateObject(OctSaveTypeInfo typeInfo)
	{
		if (typeInfo.saveType == OctSaveType.Delegate)
		{
			indent--;
			for (int i = 0; i < indent; i++)
			{
				writer.Write("\t");
			}
			writer.Write("]\n");
		}
	}

	public override void UpdateObjectsOffset()
	{
	}

	public override void SerializeObjectsOffset()
	{
	}

	public override void SerializeVersions()
	{
	}
}

/// <summary>
/// Writes the binary format: each value is a ByteCode byte followed by its payload in
/// BinaryWriter's little-endian encoding, with strings length-prefixed. The stream must be
/// seekable, because UpdateObjectsOffset rewrites a header written earlier.
/// </summary>
public class OctSaveWriterBin : OctSaveWriter
{
	Stream stream;
	BinaryWriter writer;
	/// <summary>
	/// Holds the stream position of the 8-byte objects-offset placeholder, set by
	/// SerializeObjectsOffset.
	/// </summary>
	int objectsHeader;

	public override void Open(Stream stream)
	{
		base.Open(stream);
		this.stream = stream;
		writer = new BinaryWriter(stream);
	}

	public override void Close()
	{
		writer.Close();
	}

	public override void SerializeMember(string name)
	{
		writer.Write((byte)ByteCode.Member);
		// BinaryWriter prefixes the name with its length as a 7-bit encoded integer.
		writer.Write(name);
	}

	public override void SerializeEnum(object obj, OctSaveTypeInfo info = null, bool serializeType = false)
	{
		// Enum values are stored by name from ToString, not by numeric value, optionally preceded
		// by a Type record.
		writer.Write((byte)ByteCode.Enum);
		if (serializeType)
		{
			SerializeType(info);
		}
		writer.Write(obj.ToString());
	}

	public override void SerializeInt(object obj)
	{
		writer.Write((byte)ByteCode.Int);
		writer.Write((int)obj);
	}

	public override void SerializeFloat(object obj)
	{
		writer.Write((byte)ByteCode.Float);
		writer.Write((float)obj);
	}

	public override void SerializeBool(object obj)
	{
		writer.Write((byte)ByteCode.Bool);
		writer.Write((bool)obj);
	}

	public override void SerializeByte(object obj)
	{
		writer.Write((byte)ByteCode.Byte);
		writer.Write((byte)obj);
	}

	public override void SerializeDouble(object obj)
	{
		writer.Write((byte)ByteCode.Double);
		writer.Write((double)obj);
	}

	public override void SerializeString(object obj)
	{
		writer.Write((byte)ByteCode.String);
		writer.Write((string)obj);
	}

	public override void SerializeTilePos(object obj)
	{
		// Components are written in x, y, z order using the types of the TilePos fields; any
		// reader must consume them in the same order.
		TilePos pos = (TilePos)obj;
		writer.Write((byte)ByteCode.TilePos);
		writer.Write(pos.x);
		writer.Write(pos.y);
		writer.Write(pos.z);
	}

	public override void SerializeQtrTilePos(object obj)
	{
		QtrTilePos pos = (QtrTilePos)obj;
		writer.Write((byte)ByteCode.QtrTilePos);
		writer.Write(pos.qx);
		writer.Write(pos.y);
		writer.Write(pos.qz);
	}

	public override void SerializeRotator(object obj)
	{
		Rotator rot = (Rotator)obj;
		writer.Write((byte)ByteCode.Rotator);
		writer.Write(rot.pitch);
		writer.Write(rot.yaw);
		writer.Write(rot.roll);
	}

	public override void SerializeVector3(object obj)
	{
		Vector3 v3 = (Vector3)obj;
		writer.Write((byte)ByteCode.Vector3);
		writer.Write(v3.x);
		writer.Write(v3.y);
		writer.Write(v3.z);
	}

	public override void SerializeColor(object obj)
	{
		// Writes four floats in r, g, b, a order.
		Color c = (Color)obj;
		writer.Write((byte)ByteCode.Color);
		writer.Write(c.r);
		writer.Write(c.g);
		writer.Write(c.b);
		writer.Write(c.a);
	}

	public override void SerializeTimeStamp(object obj)
	{
		TimeStamp time = (TimeStamp)obj;
		writer.Write((byte)ByteCode.TimeStamp);
		writer.Write(time.value);
	}

	public override void SerializeObjectReference(int id)
	{
		writer.Write((byte)ByteCode.ObjRef);
		writer.Write(id);
	}

	public override void SerializeNull()
	{
		writer.Write((byte)ByteCode.Null);
	}

	public override void SerializeType(OctSaveTypeInfo typeInfo)
	{
		writer.Write((byte)ByteCode.Type);
		writer.Write(typeInfo.serializedName);
	}

	public override void SerializeOctDatGlobal(OctDatGlobal obj)
	{
		if (obj.id == null)
		{
			throw new OctSaveException("Saving reference to OctDatGlobal that isn't addressable!");
		}
		writer.Write((byte)ByteCode.OctDatGlobal);
		writer.Write(obj.id);
	}

	public override void SerializeDataReference(IOctSaveAsDataRef data)
	{
		var type = data.DataRefType();
		var info = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
		writer.Write((byte)ByteCode.DataRef);
		SerializeType(info);
		writer.Write(data.DataRefKey());
	}

	/// <summary>
	/// Layout: BeginArray, a Type record for the element type, the length as an int, the elements,
	/// then EndArray. Byte, int, float, double and bool elements are packed raw with no per-item
	/// tag. Enum and struct elements carry tags but no type, since the element type fixes it. Any
	/// other element is tagged individually, and structs or enums among them also write their own
	/// type. Example: int[] {1, 2} writes BeginArray, Type, 2, eight bytes of data, then EndArray.
	/// </summary>
	public override void SerializeArray(Array array)
	{
		var arrayType = array.GetType();
		var type = array.GetType().GetElementType();
		var info = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
		// Only one-dimensional arrays are supported; others throw before anything is written.
		if (arrayType.GetArrayRank() != 1)
		{
			throw new OctSaveException("Invalid array!");
		}
		writer.Write((byte)ByteCode.BeginArray);
		SerializeType(info);
		writer.Write(array.Length);
		if (info.saveType == OctSaveType.Byte)
		{
			writer.Write((byte[])array);
		}
		else if (info.saveType == OctSaveType.Int)
		{
			var intArray = (int[])array;
			for (int i = 0; i < intArray.Length; i++)
			{
				writer.Write(intArray[i]);
			}
		}
		else if (info.saveType == OctSaveType.Float)
		{
			var floatArray = (float[])array;
			for (int i = 0; i < floatArray.Length; i++)
			{
				writer.Write(floatArray[i]);
			}
		}
		else if (info.saveType == OctSaveType.Double)
		{
			var doubleArray = (double[])array;
			for (int i = 0; i < doubleArray.Length; i++)
			{
				writer.Write(doubleArray[i]);
			}
		}
		else if (info.saveType == OctSaveType.Bool)
		{
			var boolArray = (bool[])array;
			for (int i = 0; i < boolArray.Length; i++)
			{
				writer.Write(boolArray[i]);
			}
		}
		else if (info.saveType == OctSaveType.Enum)
		{
			foreach (var item in array)
			{
				SerializeEnum(item);
			}
		}
		else if (info.saveType == OctSaveType.Struct)
		{
			foreach (var item in array)
			{
				SerializeStruct(item, info);
			}
		}
		else
		{
			foreach (var item in array)
			{
				if (item == null)
				{
					SerializeNull();
				}
				else
				{
					var itemInfo = Manager<OctSaveManager>.Instance.GetTypeInfo(item.GetType());
					if (itemInfo.saveType == OctSaveType.Struct)
					{
						SerializeStruct(item, itemInfo, serializeType: true);
					}
					else if (itemInfo.saveType == OctSaveType.Enum)
					{
						SerializeEnum(item, itemInfo, serializeType: true);
					}
					else
					{
						Serialize(item, itemInfo);
					}
				}
			}
		}
		writer.Write((byte)ByteCode.EndArray);
	}

	public override void SerializeBeginStruct()
	{
		writer.Write((byte)ByteCode.BeginStruct);
	}

	public override void SerializeEndStruct()
	{
		writer.Write((byte)ByteCode.EndStruct);
	}

	public override void SerializeVersions()
	{
		writer.Write((byte)ByteCode.Versions);
		// The manager's dataVersions are copied to an array and written in the normal array layout
		// after the Versions tag.
		var versions = Manager<OctSaveManager>.Instance.dataVersions.ToArray();
		SerializeArray(versions);
	}

	public override void SerializeObjectsOffset()
	{
		// Writes the tag, remembers where the placeholder starts, then writes long.MaxValue as an
		// 8-byte placeholder. Example: in a stream that starts empty, if the versions section ends
		// at byte 40, the tag is byte 40 and objectsHeader is 41, so the placeholder covers bytes
		// 41 to 48.
		writer.Write((byte)ByteCode.ObjectsOffset);
		objectsHeader = (int)stream.Length;
		writer.Write(0x7FFFFFFFFFFFFFFF);
	}

	public override void UpdateObjectsOffset()
	{
		// Overwrites the placeholder with the current stream length as a long, which is where the
		// next record begins. It then seeks back to the end so later writes append.
		var offset = stream.Length;
		writer.Seek(objectsHeader, SeekOrigin.Begin);
		writer.Write(offset);
		writer.Seek(0, SeekOrigin.End);
	}

	public override void SerializeBeginObject(OctSaveTypeInfo typeInfo, int id)
	{
		// Body records and creation records share one begin layout: tag, Type record, int id.
		writer.Write((byte)ByteCode.BeginObj);
		SerializeType(typeInfo);
		writer.Write(id);
	}

	public override void SerializeEndObject()
	{
		writer.Write((byte)ByteCode.EndObj);
	}

	public override void SerializeBeginCreateObject(OctSaveTypeInfo typeInfo, int id)
	{
		writer.Write((byte)ByteCode.BeginCreateObj);
		SerializeType(typeInfo);
		writer.Write(id);
	}

	public override void SerializeEndCreateObject(OctSaveTypeInfo typeInfo)
	{
		writer.Write((byte)ByteCode.EndCreateObj);
	}
}

/// <summary>
/// Open registers every manager as both a Loaded and a PostLoad listener, and Loaded and PostLoad
/// then call them in registration order. Each manager must implement both IOctSaveLoaded and
/// IOctSavePostLoad, or the cast in Open throws.
/// </summary>
public class OctSaveReader : OctSaveSerializer
{
	protected List<object> objects = new List<object>();
	protected List<IOctSaveLoaded> loadeds = new List<IOctSaveLoaded>();
	protected List<IOctSavePostLoad> postLoads = new List<IOctSavePostLoad>();
	protected OctSaveInitializer initializer = new OctSaveInitializer();

	public virtual bool IsCompatible(Stream stream)
	{
		// The base accepts any stream; because the method is virtual, a subclass can override it
		// to inspect the stream first.
		return true;
	}

	public virtual void Open(Stream stream)
	{
		foreach (var manager in ManagerBehavior.Instance.managers)
		{
			loadeds.Add((IOctSaveLoaded)manager);
			postLoads.Add((IOctSavePostLoad)manager);
		}
	}

	public virtual void Loaded()
	{
		for (int i = 0; i < loadeds.Count; i++)
		{
			var loaded = loadeds[i];
			// Exceptions are logged per listener, so one failing manager does not stop the rest
			// from running.
			try
			{
				loaded.Loaded();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	public virtual void PostLoad()
	{
		for (int i = 0; i < postLoads.Count; i++)
		{
			var loaded = postLoads[i];
			try
			{
				loaded.PostLoad();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	public virtual void Close()
	{
	}
}

public class OctSaveException : Exception
{
	public OctSaveException(string error) : base(error)
	{
	}
}

public class OctSaveInitializer
{
}
