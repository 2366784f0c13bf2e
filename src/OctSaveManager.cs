/*
 * Turns the game's managers and everything the writer reaches from them into a gzip-compressed
 * binary save, or an uncompressed readable debug dump, and reads such files back over objects
 * built from defaults. GetTypeInfo classifies each type once and caches which fields to write and
 * which saved names to accept, including renamed fields registered through AddFieldRemap. Save and
 * SaveDebug seed the writer with every manager, serialize, and name the file after the player's
 * kingdom or the first place. Loading takes two steps: BeginLoad opens the file and sets
 * loadingState to Creating, then Load is called repeatedly until it returns Complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

public class OctSaveManager : Manager<OctSaveManager>
{
	/// <summary>
	/// Scope guard for IgnoreVersionMismatch used in a using block: the constructor saves the
	/// current flag and applies the new one, and Dispose restores the saved value, so nested scopes
	/// unwind to the outer setting.
	/// </summary>
	public struct OverrideIgnoreVersionMismatch : IDisposable
	{
		private bool existing;

		public OverrideIgnoreVersionMismatch(bool ignoreVersionMismatch)
		{
			this.existing = IgnoreVersionMismatch;

			IgnoreVersionMismatch = ignoreVersionMismatch;
		}

		public void Dispose()
		{
			IgnoreVersionMismatch = this.existing;
		}
	}

	// The Save Manager is responsible for creating save files with all game data and loading them back in
	// It creates a compressed .octsav file containing all game data which is a custom binary format, and SaveDebug creates a .octdebug file which is the same data but in a human readable format that can be used to debug inconsistancies in the save file.
	// This file is built with backwards compatability in mind. As new fields are added the save format is kept compatable with older files.
	// The save format has some limitations that need to be managed:
	// 1. Only classes with an OctSaveInitializer constructor can be serialized. Default values are stored in the initializer. The overall game also needs to be able to function with all those default values because when a save is loaded first all objects are created with defaults then have loaded data written over the defaults.
	// 2. No constructors are called when objects are loaded. Any game events or callbacks that occur during loads need to be on the IOctSaveLoaded interface instead.
	// 3. Setup in the constructor(OctSaveInitializer) has to be very limited. Only default values can be setup, you can't call any methods on other objects since they may not have been created yet.

	/// <summary>
	/// This can only be used for development to temporarly allow saves made with different versions to be loaded
	/// </summary>
	public static bool IgnoreVersionMismatch;

	/// <summary>
	/// Non-null only between BeginLoad and the end of Load's post-load step; BeginLoad refuses to
	/// start while it is set.
	/// </summary>
	[field: OctSaveIgnoreField]
	public OctSaveReaderBin reader { get; private set; }
	/// <summary>
	/// Per-type lookup callbacks keyed by the exact Type; a later AddDataRefLookup for the same
	/// type replaces the earlier one.
	/// </summary>
	[field: OctSaveIgnoreField]
	public Dictionary<Type, DataRefLookupDelegate> dataRefLookups { get; private set; } = new Dictionary<Type, DataRefLookupDelegate>();

	public void AddDataRefLookup(Type type, DataRefLookupDelegate lookup)
	{
		this.dataRefLookups[type] = lookup;
	}

	/// <summary>
	/// Per type, maps an old saved field name to the current field name; GetTypeInfo files the
	/// current field's info under the old name as well, so older saves still load.
	/// </summary>
	[field: OctSaveIgnoreField]
	public Dictionary<Type, Dictionary<string, string>> fieldRemaps { get; private set; } = new Dictionary<Type, Dictionary<string, string>>();

	/// <summary>
	/// Repeated calls for one type share one inner dictionary, and registering the same from name
	/// twice keeps the last target. Remaps must be added before GetTypeInfo first describes the
	/// type, because that result is cached.
	/// </summary>
	public void AddFieldRemap(Type type, string from, string to)
	{
		Dictionary<string, string> typeFieldRemaps = null;
		if (!this.fieldRemaps.TryGetValue(type, out typeFieldRemaps))
		{
			typeFieldRemaps = new Dictionary<string, string>();
			this.fieldRemaps[type] = typeFieldRemaps;
		}

		typeFieldRemaps[from] = to;
	}

	[OctSaveIgnoreField]
	private HashSet<TypeRemap> typeRemaps = new HashSet<TypeRemap>();

	/// <summary>
	/// The set relies on this hash together with default struct equality, which compares both
	/// fields.
	/// </summary>
	private struct TypeRemap
	{
		public Type from;
		public Type to;

		public TypeRemap(Type from, Type to)
		{
			this.from = from;
			this.to = to;
		}

		public override int GetHashCode()
		{
			// Mixes both hashes with the prime 16777619 so that swapping from and to usually gives
			// a different hash.
			return (17 * 16777619 ^ this.from.GetHashCode()) * 16777619 ^ this.to.GetHashCode();
		}
	}

	/// <summary>
	/// True only for pairs registered in the constructor.
	/// </summary>
	public bool RemapType(Type from, Type to)
	{
		return this.typeRemaps.Contains(new TypeRemap(from, to));
	}

	/// <summary>
	/// Distinct error strings; adding the same text twice keeps one entry, so HasError works as a
	/// once-only flag.
	/// </summary>
	private HashSet<string> errors = new HashSet<string>();

	public void AddError(string error) { 
		this.errors.Add(error);
	}

	public bool HasError(string error)
	{
		return this.errors.Contains(error);
	}

	public OctSaveManager()
	{
		// A single-element argument array holding the shared defaults initializer, built once for
		// calls to OctSaveInitializer constructors.
		this.octSaveInitializerParams = new object[] { defaultsInitializer };

		// Registers the float to TimeStamp pair that RemapType reports.
		this.typeRemaps.Add(new TypeRemap(typeof(float), typeof(TimeStamp)));
	}

	/// <summary>
	/// NewGame copies these into dataVersions, which ResetGame clears, so each new game starts with
	/// the currently registered set.
	/// </summary>
	[OctSaveIgnoreField]
	public List<string> systemVersions = new List<string>();
	[OctSaveIgnoreField]
	public List<string> dataVersions = new List<string>();

	/// <summary>
	/// Not marked ignored, so it is written with the save; Save sets it to Application.version just
	/// before serializing.
	/// </summary>
	public string savedInBuild;

	public void AddSystemVersion(string version)
	{
		this.systemVersions.Add(version);
	}

	public override void ResetGame()
	{
		base.ResetGame();

		this.saves = 1;
		this.savedInBuild = null;
		this.dataVersions.Clear();
	}

	public override void NewGame()
	{
		base.NewGame();

		this.dataVersions.AddRange(this.systemVersions);
	}

	[OctSaveIgnoreField]
	private Dictionary<Type, OctSaveTypeInfo> types = new Dictionary<Type, OctSaveTypeInfo>();
	[OctSaveIgnoreField]
	private OctSaveInitializer defaultsInitializer = new OctSaveInitializer();
	[OctSaveIgnoreField]
	private Type[] octSaveInitializerParamTypes = new Type[] { typeof(OctSaveInitializer) };

	public OctSaveTypeInfo GetTypeInfo(Type type)
	{
		if (type == null)
		{
			return null;
		}

		OctSaveTypeInfo typeInfo;

		if (this.types.TryGetValue(type, out typeInfo))
		{
			return typeInfo;
		}

		// The entry is cached before its fields are examined, so a type that reaches itself
		// through its fields gets this partly built entry back instead of recursing forever.
		typeInfo = new OctSaveTypeInfo();
		typeInfo.type = type;

		this.types[type] = typeInfo;

		// Walks the base chain first, so base-class fields come before derived ones; DeclaredOnly
		// keeps each field from being listed again at every level.
		void PopulateFields(Type examineType, object defaults)
		{
			if (examineType.BaseType != null)
			{
				PopulateFields(examineType.BaseType, defaults);
			}

			FieldInfo[] fields = examineType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

			foreach (FieldInfo field in fields)
			{
				// Profiler markers, command buffers, Unity objects, IOctSaveIgnore types, and
				// arrays or generic containers of such elements are neither saved nor loaded.
				if (field.GetCustomAttribute<OctSaveIgnoreField>() == null)
				{
					if (typeof(ProfilerMarker).IsAssignableFrom(field.FieldType))
					{
						continue;
					}
					else if (typeof(CommandBuffer).IsAssignableFrom(field.FieldType))
					{
						continue;
					}
					else if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
					{
						continue;
					}
					else if (typeof(IOctSaveIgnore).IsAssignableFrom(field.FieldType))
					{
						continue;
					}
					else if (field.FieldType.IsArray)
					{
						if (typeof(IOctSaveIgnore).IsAssignableFrom(field.FieldType.GetElementType()))
						{
							continue;
						}
						else if (typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType.GetElementType()))
						{
							continue;
						}
					}
					else if (field.FieldType.IsGenericType)
					{
						var generics = field.FieldType.GenericTypeArguments;

						bool skip = false;

						foreach (var generic in generics)
						{
							if (typeof(IOctSaveIgnore).IsAssignableFrom(generic))
							{
								skip = true;
								break;
							}
							else if (generic == typeof(GameObject))
							{
								skip = true;
								break;
							}
							else if (typeof(UnityEngine.Object).IsAssignableFrom(generic))
							{
								skip = true;
								break;
							}
						}

						if (skip)
						{
							continue;
						}
					}

					// Describing a field's type recurses here, so describing one class pulls in
					// every field type it reaches.
					OctSaveFieldInfo octSaveField = new OctSaveFieldInfo(field, this.GetTypeInfo(field.FieldType), defaults);

					// Deprecated fields are left out of writing but still accepted when reading,
					// so older saves containing them still load.
					if (field.GetCustomAttribute<OctSaveDeprecatedField>() == null)
					{
						typeInfo.fieldsToSave.Add(octSaveField);
					}

					// Keyed by the field name; for auto-properties that is the backing-field name
					// such as <destroyed>k__BackingField.
					typeInfo.fieldsToLoad[field.Name] = octSaveField;
				}
			}
		}

		if (type == typeof(int))
		{
			typeInfo.saveType = OctSaveType.Int;
		}
		else if (type == typeof(float))
		{
			typeInfo.saveType = OctSaveType.Float;
		}
		else if (type == typeof(bool))
		{
			typeInfo.saveType = OctSaveType.Bool;
		}
		else if (type == typeof(byte))
		{
			typeInfo.saveType = OctSaveType.Byte;
		}
		else if (type == typeof(double))
		{
			typeInfo.saveType = OctSaveType.Double;
		}
		else if (type == typeof(string))
		{
			typeInfo.saveType = OctSaveType.String;
		}
		else if (type == typeof(TilePos))
		{
			// These known value types keep their own save type but still get a field list built
			// from a default instance.
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.TilePos;

			PopulateFields(type, defaults);
		}
		else if (type == typeof(QtrTilePos))
		{
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.QtrTilePos;

			PopulateFields(type, defaults);
		}
		else if (type == typeof(Rotator))
		{
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.Rotator;

			PopulateFields(type, defaults);
		}
		else if (type == typeof(Vector3))
		{
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.Vector3;

			PopulateFields(type, defaults);
		}
		else if (type == typeof(Color))
		{
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.Color;

			PopulateFields(type, defaults);
		}
		else if (type == typeof(TimeStamp))
		{
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.TimeStamp;

			PopulateFields(type, defaults);
		}
		else if (type.IsEnum)
		{
			typeInfo.saveType = OctSaveType.Enum;
		}
		else if (type.IsValueType)
		{
			// Other structs are saved field by field and honour only remaps registered on the
			// struct type itself.
			object defaults = Activator.CreateInstance(type);

			typeInfo.saveType = OctSaveType.Struct;

			PopulateFields(type, defaults);

			Dictionary<string, string> typeRemaps = null;
			if (Manager<OctSaveManager>.Instance.fieldRemaps.TryGetValue(type, out typeRemaps))
			{
				foreach (var remap in typeRemaps)
				{
					OctSaveFieldInfo existing = null;
					// A remap whose target is not a field of the type is skipped with a warning
					// rather than thrown.
					if (typeInfo.fieldsToLoad.TryGetValue(remap.Value, out existing))
					{
						typeInfo.fieldsToLoad[remap.Key] = existing;
					} else
					{
						Debug.LogWarning("Failed to create field map " + remap.Key + " -> " + remap.Value);
					}
				}
			}
		}
		else if (type.IsArray)
		{
			typeInfo.saveType = OctSaveType.Array;
		}
		else if (typeof(OctDatGlobal).IsAssignableFrom(type))
		{
			typeInfo.saveType = OctSaveType.OctDatGlobal;
		}
		else if (typeof(IOctSaveAsDataRef).IsAssignableFrom(type))
		{
			typeInfo.saveType = OctSaveType.DataRef;
		}
		else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
		{
			typeInfo.saveType = OctSaveType.List;
		}
		else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
		{
			typeInfo.saveType = OctSaveType.Set;
		}
		else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
		{
			typeInfo.saveType = OctSaveType.Dictionary;
		}
		else if (type == typeof(System.Type))
		{
			typeInfo.saveType = OctSaveType.Type;
		}
		else if (type == typeof(object))
		{
			typeInfo.saveType = OctSaveType.Unknown;
		}
		else if (typeof(Delegate).IsAssignableFrom(type))
		{
			typeInfo.saveType = OctSaveType.Delegate;
		}
		else
		{
			// Any remaining class other than managers and interfaces, abstract ones included,
			// needs a public constructor taking OctSaveInitializer, or describing it throws.
			if (!typeof(BaseManager).IsAssignableFrom(type) && !type.IsInterface)
			{
				typeInfo.constructor = type.GetConstructor(this.octSaveInitializerParamTypes);
				if (typeInfo.constructor == null)
				{
					throw new Exception(type.Name + ": Missing Save Constructor");
				}
			}

			// saveType starts as None on a fresh entry, so this block classifies each object type
			// once, when its entry is first built.
			if (typeInfo.saveType == OctSaveType.None)
			{
				object defaults = null;

				// Defaults come from running that constructor with the shared initializer;
				// interfaces, abstract classes and managers get null defaults.
				if (!type.IsInterface && !type.IsAbstract && !typeof(BaseManager).IsAssignableFrom(type))
				{
					defaults = Activator.CreateInstance(type, new object[] { this.defaultsInitializer });
				}

				typeInfo.saveType = OctSaveType.Object;

				PopulateFields(type, defaults);

				{
					OctSaveFieldInfo destroyed;
					// The defaults instance exists only to supply default values, so its destroyed
					// backing field, when present, is set to true after the field list is built.
					if (defaults != null && typeInfo.fieldsToLoad.TryGetValue("<destroyed>k__BackingField", out destroyed))
					{
						destroyed.field.SetValue(defaults, true);
					}
				}
				
				// Walking the base chain makes a rename registered on a base class apply to
				// derived types too; e.g. a base remap "hp" to "health" lets a saved "hp" load
				// into a subclass's inherited health field.
				for (Type examineType = type; examineType != null; examineType = examineType.BaseType)
				{
					Dictionary<string, string> typeRemaps = null;
					if (Manager<OctSaveManager>.Instance.fieldRemaps.TryGetValue(examineType, out typeRemaps))
					{
						foreach (var remap in typeRemaps)
						{
							OctSaveFieldInfo existing = null;
							if (typeInfo.fieldsToLoad.TryGetValue(remap.Value, out existing))
							{
								typeInfo.fieldsToLoad[remap.Key] = existing;
							} else
							{
								Debug.LogWarning("Failed to create field map " + remap.Key + " -> " + remap.Value);
							}
						}
					}
				}
			}
		}

		// Managers never get the loaded or post-load flags, even if they implement those
		// interfaces.
		if (!typeof(BaseManager).IsAssignableFrom(type))
		{
			if (typeof(IOctSaveLoaded).IsAssignableFrom(type))
			{
				typeInfo.loadedCall = true;
			}
		}

		if (!typeof(BaseManager).IsAssignableFrom(type))
		{
			if (typeof(IOctSavePostLoad).IsAssignableFrom(type))
			{
				typeInfo.postLoadCall = true;
			}
		}

		typeInfo.serializedName = type.AssemblyQualifiedName;
		typeInfo.serializedName = Regex.Replace(typeInfo.serializedName, ", Version=\\d+.\\d+.\\d+.\\d+", string.Empty);
		typeInfo.serializedName = Regex.Replace(typeInfo.serializedName, ", Culture=\\w+", string.Empty);
		typeInfo.serializedName = Regex.Replace(typeInfo.serializedName, ", PublicKeyToken=\\w+", string.Empty);

		return typeInfo;
	}

	[field: OctSaveIgnoreField]
	public object[] octSaveInitializerParams { get; private set; }

	/// <summary>
	/// Writes the same graph as Save straight into an .octdebug file, without Save's completeness
	/// checks; exceptions are logged, not thrown, and a save number is still used up.
	/// </summary>
	public void SaveDebug(bool startup = false)
	{
		this.savingStartup = startup;

		Stream fs = null;
		OctSaveWriterDebug writer = new OctSaveWriterDebug();

		try
		{
			// Appending to a null string yields just the appended text, so the name starts with
			// the kingdom or place name.
			string filename = null;

			if (Manager<KingdomManager>.Instance.playerKingdom != null)
			{
				filename += Manager<KingdomManager>.Instance.playerKingdom.GetName();
			}
			else
			{
				filename += Manager<KingdomManager>.Instance.places[0].GetName();
			}

			int num = 0;
			filename += ".Save " + this.saves + " (Debug)";

			string filenameBase = filename;

			// Tries _1, _2 and so on until the name is free; e.g. with "Realm.Save 3
			// (Debug).octdebug" taken, the next candidate is "Realm.Save 3 (Debug)_1".
			while (System.IO.File.Exists(Application.persistentDataPath + "/" + filename + ".octdebug"))
			{
				num++;
				filename = filenameBase + "_" + num;
			}

			this.saves++;

			fs = new FileStream(Application.persistentDataPath + "/" + filename + ".octdebug", FileMode.Create);

			writer.Open(fs);
			writer.Open(fs);

			// Registering every manager gives Serialize its starting set of objects.
			foreach (BaseManager manager in ManagerBehavior.Instance.managers)
			{
				writer.GetOrAssignObjectId(manager);
			}

			UnityEngine.Debug.Log(Application.persistentDataPath + "/" + filename + ".octdebug");

			writer.Serialize();
			writer.Close();

			fs.Close();
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogException(e);
			writer.Close();

			if (fs != null)
			{
				fs.Close();
			}
		}

		this.savingStartup = false;
	}

	[field: OctSaveIgnoreField]
	public bool savingStartup { get; private set; }

	/// <summary>
	/// Returns true only after the file is written; on any exception it logs and returns false,
	/// leaving filename as whatever had been built so far.
	/// </summary>
	public bool Save(out string filename, string suffix = null, bool startup = false)
	{
		this.savingStartup = startup;

		filename = null;
		bool success = false;
		OctSaveWriterBin writer = new OctSaveWriterBin();

		Stream fs = null;

		try
		{
			if (Manager<KingdomManager>.Instance.playerKingdom != null)
			{
				filename += Manager<KingdomManager>.Instance.playerKingdom.GetName();
			}
			else
			{
				filename += Manager<KingdomManager>.Instance.places[0].GetName();
			}

			int num = 0;
			filename += ".Save " + this.saves;

			// E.g. suffix "Auto" gives "Realm.Save 4 (Auto)", the form ClampAutosaves searches
			// for.
			if (suffix != null)
			{
				filename += " (" + suffix + ")";
			}

			string filenameBase = filename;

			while (System.IO.File.Exists(Application.persistentDataPath + "/" + filename + ".octsav.gz"))
			{
				num++;
				filename = filenameBase + "_" + num;
			}

			filename += ".octsav.gz";

			// The counter advances before writing, so a failed save still uses up its number.
			this.saves++;

			ManagerBehavior.Instance.ApplyFloorShifts();

			this.savedInBuild = Application.version;

			// The save is first built in memory, so no file is created unless serialization and
			// the checks below succeed.
			fs = new MemoryStream(1024 * 1024 * 50);
			writer.Open(fs);

			foreach (BaseManager manager in ManagerBehavior.Instance.managers)
			{
				writer.GetOrAssignObjectId(manager);
			}

			writer.Serialize();

			// Every queued object must have been both serialized and created, and every queued
			// delegate written; any mismatch aborts through the catch below.
			if (writer.serialized != writer.queue.Count)
			{
				throw new OctSaveException("Failed to serialize all objects!");
			}

			if (writer.creations != writer.queue.Count)
			{
				throw new OctSaveException("Failed to create all objects!");
			}

			if (writer.delegates != writer.delegateQueue.Count)
			{
				throw new OctSaveException("Failed to serialize all delegates!");
			}
			
			Stream file = new FileStream(Application.persistentDataPath + "/" + filename, FileMode.Create);
			// leaveOpen is true, so closing the gzip stream flushes it without closing file, which
			// is closed right after.
			GZipStream zipFile = new GZipStream(file, System.IO.Compression.CompressionLevel.Fastest, true);

			// Rewinds the memory stream, which sits at its end after writing.
			fs.Seek(0, SeekOrigin.Begin);
			fs.CopyTo(zipFile);

			zipFile.Close();
			file.Close();

			fs.Close();

			Debug.Log(Application.persistentDataPath + "/" + filename);

			success = true;
		}
		catch (Exception e)
		{
			UnityEngine.Debug.LogException(e);
			writer.Close();

			if (fs != null)
			{
				fs.Close();
			}
		}

		// Cleared on both success and failure, since the catch does not rethrow.
		this.savingStartup = false;

		return success;
	}

	/// <summary>
	/// Acts only when the keep setting is below 25. Sorts matching autosaves newest first by last
	/// write time and deletes from the end; e.g. Keep 10 with 12 matches deletes the two oldest.
	/// </summary>
	public void ClampAutosaves()
	{
		if ((int)Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.AutoSaves.Keep") < 25)
		{
			var name = Manager<KingdomManager>.Instance.places[0].GetName();
			if (Manager<KingdomManager>.Instance.playerKingdom != null)
			{
				name = Manager<KingdomManager>.Instance.playerKingdom.GetName();
			}
			var directory = new DirectoryInfo(Application.persistentDataPath + "/");
			var myFiles = directory.GetFiles(name + "*(Auto).octsav*", SearchOption.TopDirectoryOnly);
			List<Tuple<string, DateTime>> fileAndDate = new List<Tuple<string, DateTime>>();

			foreach (var fileInfo in myFiles)
			{
				fileAndDate.Add(new Tuple<string, DateTime>(fileInfo.FullName, fileInfo.LastWriteTime));
			}

			fileAndDate.Sort((Tuple<string, DateTime> a, Tuple<string, DateTime> b) => b.Item2.CompareTo(a.Item2));

			while (fileAndDate.Count > Manager<SettingsManager>.Instance.GetGlobalFloatValue("Oct.Settings.Global.AutoSaves.Keep"))
			{
				string file = fileAndDate[fileAndDate.Count - 1].Item1;
				fileAndDate.RemoveAt(fileAndDate.Count - 1);

				File.Delete(file);
			}
		}
	}


	[OctSaveIgnoreField]
	public Dictionary<string, bool> compatibility = new Dictionary<string, bool>();

	/// <summary>
	/// A missing file gives false and is not cached; with IgnoreVersionMismatch set, any existing
	/// file gives true without touching the cache. Otherwise a reader exception counts as
	/// incompatible, and later calls for the same path return the cached answer without rereading
	/// the file.
	/// </summary>
	public bool IsCompatible(string filename, string path = null)
	{
		if (path == null)
		{
			path = Application.persistentDataPath;
		}

		string filepath = path + "/" + filename;

		if (!File.Exists(filepath))
		{
			return false;
		}

		if (IgnoreVersionMismatch)
		{
			return true;
		}

		bool existing;
		if (this.compatibility.TryGetValue(filepath, out existing))
		{
			return existing;
		}

		OctSaveReader reader = new OctSaveReaderBin();

		if (path == null)
		{
			path = Application.persistentDataPath;
		}

		var data = File.ReadAllBytes(filepath);

		Stream fileStream = new MemoryStream(data);
		if (filename.Substring(filename.Length - 3) == ".gz")
		{
			fileStream = new GZipStream(fileStream, CompressionMode.Decompress);
		}

		bool goodToGo = false;

		try {
			goodToGo = reader.IsCompatible(fileStream);
		} catch
		{
			goodToGo = false;
		} finally
		{
			if (reader != null)
			{
				reader.Close();
				reader = null;
			}
		}

		this.compatibility[filepath] = goodToGo;

		return goodToGo;
	}

	/// <summary>
	/// Number used in the next save file name; starts at 1 and ResetGame sets it back to 1. As a
	/// plain public field it is written with the manager.
	/// </summary>
	public int saves = 1;

	/// <summary>
	/// Returns Failed if a load is already under way or the file is missing, otherwise InProgress;
	/// callers then call Load until it returns Complete.
	/// </summary>
	public LoadingResult BeginLoad(string filename, string path = null)
	{
		if (this.loadingState != LoadingState.None)
		{
			return LoadingResult.Failed;
		}

		if (this.reader != null)
		{
			return LoadingResult.Failed;
		}

		this.reader = new OctSaveReaderBin();

		if (path == null)
		{
			path = Application.persistentDataPath;
		}

		string filepath = path + "/" + filename;

		if (!File.Exists(filepath))
		{
			this.reader = null;
			return LoadingResult.Failed;
		}

		var data = File.ReadAllBytes(filepath);

		Stream fileStream = new MemoryStream(data);
		// A .gz file is fully decompressed into a memory stream and rewound, so the reader gets a
		// seekable stream positioned at the start.
		if (filename.Substring(filename.Length - 3) == ".gz")
		{
      Stream unZippedStream = new MemoryStream(1024*1024*50);
      GZipStream gzip = new GZipStream(fileStream, CompressionMode.Decompress);
			gzip.CopyTo(unZippedStream);
      fileStream.Close();

			fileStream = unZippedStream;
      fileStream.Seek(0, SeekOrigin.Begin);
		}

		this.reader.Open(fileStream);

		this.loadingState = LoadingState.Creating;

		return LoadingResult.InProgress;
	}

	/// <summary>
	/// Each call passes 2000 to the creating or serializing phase and returns InProgress until that
	/// phase reports done. Once serializing finishes, Loaded and PostLoad run in the same call, the
	/// reader is closed and cleared, and the state returns to None. With no load active it returns
	/// Complete at once.
	/// </summary>
	public LoadingResult Load()
	{
		if (this.loadingState == LoadingState.Creating)
		{
			if (this.reader.CreateObjects(2000))
			{
				this.loadingState = LoadingState.Serializing;
			}
			else
			{
				return LoadingResult.InProgress;
			}
		}

		if (this.loadingState == LoadingState.Serializing)
		{
			if (this.reader.SerializeObjects(2000))
			{
				this.loadingState = LoadingState.Loading;
			}
			else
			{
				return LoadingResult.InProgress;
			}
		}

		if (this.loadingState == LoadingState.Loading)
		{
			this.reader.Loaded();
			this.loadingState = LoadingState.PostLoading;
		}

		if (this.loadingState == LoadingState.PostLoading)
		{
			this.reader.PostLoad();
			this.reader.Close();
			this.reader = null;
			this.loadingState = LoadingState.None;
		}

		return LoadingResult.Complete;
	}

	[field: OctSaveIgnoreField]
	public LoadingState loadingState { get; private set; }

	/// <summary>
	/// PostLoading never outlasts a single Load call, so only the three earlier phases are visible
	/// to other code as loading.
	/// </summary>
	public bool isLoading { get 
		{
			switch (this.loadingState)
			{
				case LoadingState.Creating:
				case LoadingState.Serializing:
				case LoadingState.Loading:
					return true;
			}

			return false;
		} }
}
