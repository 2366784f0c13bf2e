/*
 * Tests the .octdat data rules and the binary save round trip against one game that the fixture
 * starts before any test runs. Load writes the given lines as a new file and passes it to the live
 * OctDatManager. Every load therefore adds to, or merges into, one shared set of objects, so each
 * test uses its own ids. Saved and Loaded pair the binary writer and reader. The writer gives the
 * root the first id and then serializes. The reader creates every object, then fills them, and
 * returns the first one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>Starts the game once (-skipmenu: all data loads inside Awake) for the data rule tests.</summary>
public class DataRulesGame { public DataRulesGame() => StartTests.Start(skipMenu: true); }

/// <summary>The .octdat rules the data rests on (parse, merge, inherit, list ops, values) and the binary save round trip.</summary>
[Collection("Game")]
public class DataRulesTests : IClassFixture<DataRulesGame>
{
	/// <summary>
	/// Counter that names each written file T0, T1, and so on, across all tests in this class.
	/// </summary>
	static int files;

	/// <summary>Reads the lines as one more .octdat file, as OctDatManager.Initialize reads each file under a root.</summary>
	static void Load(params string[] lines)
	{
		// Each load gets its own random folder, so the root passed with the file holds only that
		// file.
		string root = Path.Combine(Path.GetTempPath(), "game-tests", Path.GetRandomFileName());
		Directory.CreateDirectory(root);
		string path = Path.Combine(root, "T" + files++ + ".octdat");
		File.WriteAllLines(path, lines);
		Manager<OctDatManager>.Instance.LoadOctDat(root, path);
	}

	/// <summary>
	/// A null instance survives the cast, which lets a test check that an abstract object has no
	/// instance.
	/// </summary>
	static T Global<T>(string id) where T : OctDatGlobal => (T)Manager<OctDatManager>.Instance.GetOctDatObject(id).Instance();

	/// <summary>
	/// Builds a whole TimeOfDay block as one string; WriteAllLines still writes it as separate
	/// lines. The fixed temperature of 3 lets a test check which fields an in-place modify leaves
	/// alone.
	/// </summary>
	static string Tod(string name, float hour) => "{\ntype TimeOfDay\nname = " + name + "\nhour = " + hour + "\ntemperature = 3\n}";

	[Fact]
	public void InheritAppliesBasesFirstThenTheObjectAndARepeatedIdMergesIntoTheEarlierObject()
	{
		// T.Base is abstract and T.Child inherits it: Base's tods come first, then Child's, and
		// Child's name replaces Base's.
		Load("{", "id T.Base", "type Season", "abstract", "name = Base", "tods =", "[", Tod("Dawn", 5), "]", "}",
			"{", "id T.Child", "type Season", "inherit T.Base", "name = Child", "tods =", "[", Tod("Dusk", 18), "]", "}");
		var child = Global<Season>("T.Child");
		Assert.Equal("Child", child.name);
		Assert.Equal(new[] { "Dawn", "Dusk" }, child.tods.Select(t => t.name));
		Assert.Null(Manager<OctDatManager>.Instance.GetOctDatObject("T.Base").Instance());

		Load("{", "id T.Merged", "type Season", "name = First", "tods =", "[", Tod("Dawn", 5), "]", "}");
		var first = Manager<OctDatManager>.Instance.GetOctDatObject("T.Merged");
		// Loading the same id again keeps the first object: plain values are replaced and list
		// entries are appended.
		Load("{", "id T.Merged", "type Season", "name = Second", "tods =", "[", Tod("Dusk", 18), "]", "}");
		Assert.Same(first, Manager<OctDatManager>.Instance.GetOctDatObject("T.Merged"));
		var merged = Global<Season>("T.Merged");
		Assert.Equal("Second", merged.name);
		Assert.Equal(new[] { "Dawn", "Dusk" }, merged.tods.Select(t => t.name));
	}

	[Fact]
	public void ListOpsRemoveEveryMatchAndModifyTheMatchInPlace()
	{
		// There are two Noon entries, so the removal below must drop both of them.
		Load("{", "id T.Ops", "type Season", "tods =", "[", Tod("Night", 0), Tod("Noon", 12), Tod("Noon", 13), Tod("Dusk", 18), "]", "}");
		// This block has no type line because the earlier T.Ops object supplies it. "-(…)" removes
		// every match, and "?(…) {…}" changes only the fields it sets on the matching entry.
		Load("{", "id T.Ops", "tods =", "[", "-(name == Noon)", "?(name == Dusk) {", "type TimeOfDay", "hour = 19", "}", "]", "}");
		var tods = Global<Season>("T.Ops").tods;
		Assert.Equal(new[] { "Night", "Dusk" }, tods.Select(t => t.name));
		Assert.Equal(19f, tods[1].hour);
		Assert.Equal(3f, tods[1].temperature);
	}

	[Fact]
	public void ValueFormsParse()
	{
		// DEBUG, hold and escape differ in case from the enum names, the parentheses stay part of
		// the name, and the word null gives a null tooltip.
		Load("{", "id T.Key", "type KeyBindingSettingDefinition", "scope = DEBUG", "signal = hold", "defaultValue = escape", "name = Go (fast)", "tooltip = null", "}",
			"{", "id T.Cosmetic", "type CharacterCosmetic", "scaleRange = vec(1.5, -2)", "offsetRange = VECTOR(1, 2, 3)", "}",
			"{", "id T.Lit", "type Season", "tods =", "[", "{", "type TimeOfDay", "lighting =", "{", "type LightEnvironment",
			"skyboxTop = color(1, 0.5, 0)", "skyboxHorizon = Color(0, 0, 1, 0.25)", "}", "}", "]", "}");
		var key = Global<KeyBindingSettingDefinition>("T.Key");
		Assert.Equal((SettingScope.Debug, InputKeySignal.Hold, Key.Escape, "Go (fast)", null), (key.scope, key.signal, key.defaultValue, key.name, key.tooltip));
		var cosmetic = Global<CharacterCosmetic>("T.Cosmetic");
		Assert.Equal(new Vector3(1.5f, -2f, 0f), cosmetic.scaleRange);
		Assert.Equal(new Vector3(1f, 2f, 3f), cosmetic.offsetRange);
		var light = Global<Season>("T.Lit").tods[0].lighting;
		Assert.Equal(new Color(1f, 0.5f, 0f, 1f), light.skyboxTop);
		Assert.Equal(new Color(0f, 0f, 1f, 0.25f), light.skyboxHorizon);
	}

	[Fact]
	public void ACosmeticColourSlotTakesEachChannelFromItsOwnLerpUnlessLinear()
	{
		Load("{", "id T.Tinted", "type CharacterCosmetic", "instanceColors =", "[",
			"{", "type InstanceCosmeticMaterialColor", "materials =", "[", "Cloth", "]", "from = color(0, 0, 0)", "to = color(1, 1, 1)", "}",
			"{", "type InstanceCosmeticMaterialColor", "linearColor = true", "materials =", "[", "Trim", "]", "from = color(0, 0, 0)", "to = color(1, 1, 1)", "}", "]", "}");
		// From black to white, each channel equals its lerp. Slot 0 therefore shows x, y and z,
		// and the linearColor slot repeats x on all three channels.
		var instance = new CharacterCosmeticInstance(null, "Hat", Global<CharacterCosmetic>("T.Tinted"));
		Vector3 free = instance.colorLerps[0], linear = instance.colorLerps[1];
		Assert.Equal(new Color(free.x, free.y, free.z), instance.GetColor(null, 0));
		Assert.Equal(new Color(linear.x, linear.x, linear.x), instance.GetColor(null, 1));
	}

	/// <summary>
	/// Has one field of each kind the round trip checks: text, number, vector, colour, enum,
	/// reference, list and dictionary.
	/// </summary>
	public class Node
	{
		public string name;
		public int count;
		public Vector3 pos;
		public Color tint;
		public SettingScope scope;
		public Node other;
		public List<Node> kids = new List<Node>();
		public Dictionary<string, float> weights = new Dictionary<string, float>();
		public Node(OctSaveInitializer init) { }
	}

	/// <summary>
	/// Exposes the reader's object list; index 0 is the root because Saved gives the root the first
	/// id.
	/// </summary>
	class Reader : OctSaveReaderBin { public object Root => objects[0]; }

	/// <summary>Writes the object and what it reaches as the binary writer saves a game.</summary>
	static byte[] Saved(object root)
	{
		var writer = new OctSaveWriterBin();
		var stream = new MemoryStream();
		writer.Open(stream);
		writer.GetOrAssignObjectId(root);
		writer.Serialize();
		writer.Close();
		return stream.ToArray();
	}

	/// <summary>Reads saved bytes back as the binary reader loads a game; gives the first object.</summary>
	static object Loaded(byte[] data)
	{
		var reader = new Reader();
		reader.Open(new MemoryStream(data));
		// int.MaxValue lets each step handle every object in one call, and the test expects both
		// calls to report true.
		Assert.True(reader.CreateObjects(int.MaxValue));
		Assert.True(reader.SerializeObjects(int.MaxValue));
		var root = reader.Root;
		reader.Close();
		return root;
	}

	[Fact]
	public void BinarySaveRoundTripKeepsValuesSharedObjectsAndCycles()
	{
		var a = new Node(null) { name = "a", count = 7, pos = new Vector3(1, 2, 3), tint = new Color(0.1f, 0.2f, 0.3f, 0.4f), scope = SettingScope.Debug };
		var b = new Node(null) { name = "b", other = a };
		a.other = b;
		// a and b point at each other, and kids holds b twice plus a null. Loading must rebuild
		// one shared b, the cycle and the null.
		a.kids.AddRange(new[] { b, b, null });
		a.weights["x"] = 2.5f;

		var a2 = (Node)Loaded(Saved(a));

		Assert.Equal(("a", 7, a.pos, a.tint, SettingScope.Debug), (a2.name, a2.count, a2.pos, a2.tint, a2.scope));
		Assert.Equal("b", a2.other.name);
		Assert.Same(a2, a2.other.other);
		Assert.Equal(new[] { a2.other, a2.other, null }, a2.kids);
		Assert.Equal(2.5f, a2.weights["x"]);
	}

	/// <summary>A class that a later version of the game no longer has (its name is changed in the saved bytes).</summary>
	public class Gone { public Gone(OctSaveInitializer init) { } public void Go() { } }

	public class Hooks
	{
		public System.Action first, second;
		public Hooks(OctSaveInitializer init) { }
		public void Go() { }
	}

	[Fact]
	public void BinarySaveLoadsTheDelegatesAfterOneWhoseTargetClassIsGone()
	{
		var hooks = new Hooks(null);
		hooks.first = new Gone(null).Go;
		hooks.second = hooks.Go;

		// Latin1 maps each byte to one character and back again. Because Lost has as many letters
		// as Gone, only the class name changes and every other byte keeps its place.
		var data = System.Text.Encoding.Latin1.GetBytes(System.Text.Encoding.Latin1.GetString(Saved(hooks)).Replace("DataRulesTests+Gone,", "DataRulesTests+Lost,"));
		var hooks2 = (Hooks)Loaded(data);

		// The delegate whose class cannot be found loads as null, and the delegate after it still
		// loads.
		Assert.Null(hooks2.first);
		Assert.Same(hooks2, hooks2.second?.Target);
	}
}
