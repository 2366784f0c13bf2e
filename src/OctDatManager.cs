/*
 * Reads every .octdat text file under each file root into a table of OctDatObject entries keyed by
 * id, then instances the ones that need it. The work is done in slices of about 0.1 seconds of
 * real time, so Initialize can be called again on later frames and resume where it stopped.
 * LoadOctDat parses one file line by line, using a stack of open objects and lists and passing
 * literal values to ParseValue. An "id" line merges its block into any object already registered
 * under that id, so files read later extend earlier ones. GenerateOctDat goes the other way,
 * writing an object's non-default fields as octdat text, and OctSaveFieldInfo builds compiled
 * getter and setter delegates for one field.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

public class OctDatManager : Manager<OctDatManager> {
	/// <summary>
	/// Objects registered by an id line, keyed by that id; a later block with the same id is merged
	/// into the stored object instead of replacing it.
	/// </summary>
	[OctSaveIgnoreField]
	private Dictionary<string, OctDatObject> objects = new Dictionary<string, OctDatObject>();
	/// <summary>
	/// The same objects as in objects, in the order their ids first appeared, which is the order
	/// Initialize instances them in.
	/// </summary>
	[OctSaveIgnoreField]
	private List<OctDatObject> objectsList = new List<OctDatObject>();
	/// <summary>
	/// Sorted .octdat files of the root being loaded; an empty list means that root has not been
	/// listed yet, and it becomes null once the last root is done.
	/// </summary>
	[OctSaveIgnoreField]
	private List<FileInfo> files = new List<FileInfo>();
	/// <summary>
	/// Index into FileManager's fileRoots of the root being loaded, kept in a field so a later
	/// Initialize call resumes there.
	/// </summary>
	[OctSaveIgnoreField]
	private int fileRootIter;
	/// <summary>
	/// Position in files while loading, then reset to zero and reused as the position in
	/// objectsList while instancing.
	/// </summary>
	[OctSaveIgnoreField]
	private int initializeIter;

	/// <summary>
	/// The field: target puts the attribute on the auto-property's backing field, since the
	/// attribute may only be applied to fields.
	/// </summary>
	[field:OctSaveIgnoreField]
	public OctDatGlobalInitializer initializer {get; private set;}
	/// <summary>
	/// One-element array holding initializer, shaped as an argument list for a call whose single
	/// parameter is the initializer.
	/// </summary>
	[field:OctSaveIgnoreField]
	public object[] initializerParams {get; private set;}

	/// <summary>
	/// Passes GetOctDatObject to the save manager's AddDataRefLookup for the OctDatObject type; a
	/// lookup made before Initialize has registered objects finds nothing and gets null.
	/// </summary>
	public OctDatManager() {
		Manager<OctSaveManager>.Instance.AddDataRefLookup(typeof(OctDatObject), GetOctDatObject);
	}

	/// <summary>
	/// Creates a new initializer on each call and wraps that same instance in initializerParams.
	/// </summary>
	public override void BeginInitialization() {
		base.BeginInitialization();

		initializer = new OctDatGlobalInitializer();
		initializerParams = new object[] {initializer};
	}

	/// <summary>
	/// Returns false when its 0.1 second slice of real time runs out, and true once files are
	/// loaded, objects are built and, in debug builds, the index is written. All progress lives in
	/// fields, so each call continues the previous one.
	/// </summary>
	public override bool Initialize() {
		float start = Time.realtimeSinceStartup;
		while(this.fileRootIter < Manager<FileManager>.Instance.fileRoots.Count) {
			string fullRoot = Manager<FileManager>.Instance.fileRoots[this.fileRootIter];

			// An empty files list marks a root not yet listed; a root that still has no .octdat
			// files after listing is skipped at once.
			if(files.Count == 0) {
				DirectoryInfo directory = new DirectoryInfo(fullRoot);
				this.files.AddRange(directory.GetFiles("*.octdat", SearchOption.AllDirectories));
				// A later file overrides what an earlier one set on a shared id, so the files are
				// read in path order: which value wins must not depend on how the platform lists
				// a directory.
				this.files.Sort((a, b) => string.Compare(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase));
				if(files.Count == 0) {
					this.fileRootIter++;
					continue;
				}
			}

			// The clock is checked before the first file of a root is read, so a slow directory
			// scan can end the slice; the next call finds files filled and goes straight to
			// loading.
			if((Time.realtimeSinceStartup - start) >= 0.1f) {
				return false; // wait for next frame
			}

			using(var scope = new Unity.Profiling.ProfilerMarker("Load Files").Auto())
			while(this.initializeIter < files.Count) {
				ManagerBehavior.Instance.SetStatus("Consuming OctDats (" + this.initializeIter + "/" + files.Count + ")...");
				// initializeIter is advanced before the time check, so returning here never
				// reloads the file just read.
				this.LoadOctDat(fullRoot, files[this.initializeIter++].FullName);
				if((Time.realtimeSinceStartup - start) >= 0.1f) {
					return false; // wait for next frame
				}
			}

			// Resetting here lets the instancing loop below reuse the same counter from zero.
			this.initializeIter = 0;
			// Advancing the root and emptying files makes the next pass list the next root; after
			// the last root, files becomes null and the loop ends because fileRootIter equals the
			// root count.
			if(++this.fileRootIter < Manager<FileManager>.Instance.fileRoots.Count) {
				this.files.Clear();
			} else {
				this.files = null;
			}
		}

		// Walks objectsList in registration order and calls Instance only on entries whose
		// NeedToInstance is true; skipped entries do not trigger a time check.
		while(this.initializeIter < this.objectsList.Count) {
			if(this.objectsList[this.initializeIter].NeedToInstance()) {
				ManagerBehavior.Instance.SetStatus("Building Objects (" + this.initializeIter + "/" + this.objectsList.Count + ")...");
				this.objectsList[this.initializeIter++].Instance();
				if((Time.realtimeSinceStartup - start) >= 0.1f) {
					return false; // wait for next frame
				}
			} else {
				this.initializeIter++;
			}
		}

		// Writes every registered id, one per line, to OctDat.index under the persistent data
		// path, sorted with string.CompareTo, which is culture-sensitive, unlike the ordinal
		// file-path sort above.
		if(UnityEngine.Debug.isDebugBuild) {
			using(var scope = new Unity.Profiling.ProfilerMarker("Write Index").Auto()) {
				List<String> list = new List<String>();
				foreach (string str in objects.Keys) {
					list.Add(str);
				}
				list.Sort((string key1, string key2) => key1.CompareTo(key2));
				StreamWriter file = new StreamWriter(Application.persistentDataPath + "/OctDat.index");
				foreach (String str in list) {
					file.WriteLine(str);
				}
				file.Close();
			}
		}
		return true;
	}
	
	/// <summary>
	/// Prefixes the message with the file path and line number held in context, giving output such
	/// as "OCTDAT: a.octdat:12 Bad vector".
	/// </summary>
	public void LogError(OctDatContext context, string error) {
		Debug.LogError("OCTDAT: " + context.path + ":" + context.line + " " + error);
	}

	/// <summary>
	/// Returns obj as a brace-delimited block indented by indent tabs, or null for a null obj. At
	/// indent 0, a field holding an object is written as a tab, "name =", and then that object's
	/// block at one tab, whose own fields sit at two tabs; LoadOctDat reads this "name =" line
	/// followed by "{" as an open property holding a nested object.
	/// </summary>
	public string GenerateOctDat(object obj, int indent = 0) {
		if(obj == null) {
			return null;
		}

		var prefix = new string('\t', indent);
		string output = (prefix) + "{\n";

		Type curType = obj.GetType();
		// Instance in the type's default state; a field whose value equals its value here is left
		// out. It stays null for structs and for classes without a parameterless constructor, and
		// then every non-null field is written.
		object defaults = null;

		// Recurses to the base type first, so inherited fields are written before those declared
		// on obj's own type; DeclaredOnly keeps each level from listing a base field a second
		// time.
		void OutputFields(Type examineType) {
			if(examineType.BaseType != null) {
				OutputFields(examineType.BaseType);
			}
			foreach(FieldInfo field in examineType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
				if(typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) { // Unsupported types
					continue;
				}

				string fieldName = field.Name;
				// An auto-property's backing field is named like "<initializer>k__BackingField";
				// dropping the leading "<" and the 16-character ">k__BackingField" tail (17
				// characters in all) leaves 28 - 17 = 11 characters, "initializer".
				if(fieldName.EndsWith("__BackingField", StringComparison.InvariantCultureIgnoreCase)) {
					fieldName = fieldName.Substring(1, fieldName.Length - 17);
				}
				if(fieldName == "id" || fieldName == "octDatObj") { // id is reserved; the data object a loaded global came from leads back to it
					continue;
				}

				object value = field.GetValue(obj);
				object defaultValue = (defaults == null) ? null : field.GetValue(defaults);
				// List<T> does not override Equals, so a list field is compared by identity and is
				// not dropped for matching an empty default list; the Count check below covers
				// that case.
				if(value == null || (defaultValue != null && value.Equals(defaultValue))) { // Don't bother with default values
					continue;
				}

				Type fieldType = value.GetType();
				// Numbers and bools go through the invariant culture, so a decimal separator is
				// always a point; bools come out as True or False.
				if(fieldType.IsPrimitive) {
					output += prefix + "\t" + fieldName + " = " + Convert.ToString(value, CultureInfo.InvariantCulture) + "\n";
				} else if(value is Type type) {
					output += prefix + "\t" + fieldName + " = " + value.ToString() + "\n";
				} else if(value is string) {
					output += prefix + "\t" + fieldName + " = " + value + "\n";
				} else if(value is Vector3 vec) {
					output += prefix + "\t" + fieldName + " = vector(" + vec.x.ToString(CultureInfo.InvariantCulture) + ", " + vec.y.ToString(CultureInfo.InvariantCulture) + ", " + vec.z.ToString(CultureInfo.InvariantCulture) + ")\n";
				} else if(value is Color color) {
					output += prefix + "\t" + fieldName + " = color(" + color.r.ToString(CultureInfo.InvariantCulture) + ", " + color.g.ToString(CultureInfo.InvariantCulture) + ", " + color.b.ToString(CultureInfo.InvariantCulture) + ", " + color.a.ToString(CultureInfo.InvariantCulture) + ")\n";
				} else if(value is OctDatTextureReference texRef) {
					// A texture reference without a path writes nothing.
					if(texRef.path != null) {
						output += prefix + "\t" + fieldName + " = tex(" + texRef.path + ", " + texRef.filter.ToString() + ")\n";
					}
				} else if(value is OctDatPrefabReference prefabRef) {
					// A prefab reference becomes a nested block of type Prefab, and physics is
					// written only when it is false.
					if(prefabRef.path != null && prefabRef.path != "") {
						output += prefix + "\t" + fieldName + " = \n";
						output += prefix + "\t{\n";
						output += prefix + "\t\ttype Prefab\n";
						output += prefix + "\t\tpath = " + prefabRef.path + "\n";
						if(prefabRef.name != null) {
							output += prefix + "\t\tname = " + prefabRef.name + "\n";
						}
						if(prefabRef.physics == false) {
							output += prefix + "\t\tphysics = " + prefabRef.physics.ToString() + "\n";
						}
						output += prefix + "\t}\n";
					}
				} else if(fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>)) {
					IList listVal = value as IList;
					if(listVal.Count > 0) {
						output += prefix + "\t" + fieldName + " = \n" + prefix + "\t[\n";
						foreach(var val in listVal) {
							if(val.GetType().IsPrimitive || val is string) {
								output += prefix + "\t\t" + Convert.ToString(val, CultureInfo.InvariantCulture) + "\n";
							} else {
								output += GenerateOctDat(val, indent + 2);
							}
						}
						output += prefix + "\t]\n";
					}
				} else {
					// Any other value becomes a nested block under a "name =" line, recursing one
					// tab deeper.
					output += prefix + "\t" + fieldName + " = \n";
					output += GenerateOctDat(value, indent + 1);
				}
			}
		}

		// Globals get an id line and take defaults from an instance built with
		// OctDatGlobalInitializer.ForDefaults; structs get no blank line after their type line.
		if(obj is OctDatGlobal global) {
			output += prefix + "\tid " + global.id + "\n";
			output += prefix + "\ttype " + curType.ToString() + "\n";
			output += "\n";
			defaults = Activator.CreateInstance(curType, OctDatGlobalInitializer.ForDefaults);
		} else if(curType.IsValueType) {
			output += prefix + "\ttype " + curType.ToString() + "\n";
			defaults = null;
		} else {
			output += prefix + "\ttype " + curType.ToString() + "\n";
			output += "\n";
			if(curType.GetConstructor(Type.EmptyTypes) != null) {
				defaults = Activator.CreateInstance(curType);
			}
		}

		OutputFields(obj.GetType());
		output += prefix + "}\n";
		return output;
	}

	/// <summary>
	/// Turns the text right of an '=', or a bare list item, into a value. The exact text "null"
	/// gives null, and a recognised lead word before the first '(' (color, hsv, sprite, texture or
	/// tex, vector or vec, rotation or rot, matched ignoring case) gives the matching typed value.
	/// Anything else, including text that starts with '(' or has an unknown lead, becomes an
	/// OctDatString.
	/// </summary>
	private OctDatValue ParseValue(OctDatContext context, string value) {
		if(value == "null")
			return null;

		int firstParen = value.IndexOf("(");
		if(firstParen > 0) {
			string lead = value.Substring(0, firstParen).Trim();
			if(lead.Equals("color", StringComparison.InvariantCultureIgnoreCase)) {
				// The argument text runs from after '(' to just before the last character, taken
				// to be ')': "color(1, 0.5, 0)" yields "1, 0.5, 0", which splits into three parts.
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				if(parms.Length != 1 && parms.Length != 3 && parms.Length != 4) {
					LogError(context, "Bad color");
					return null;
				}
				OctDatColor color = new OctDatColor();
				color.context = context;
				// One part is handed to ColorUtility.TryParseHtmlString, for example #FF8000;
				// three parts give RGB with alpha 1, and four give RGBA.
				if(parms.Length == 1) {
					ColorUtility.TryParseHtmlString(parms[0], out color.value);
				} else if(parms.Length == 3) {
					color.value = new Color(
						float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[1], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[2], NumberFormatInfo.InvariantInfo)
					);
				} else if(parms.Length == 4) {
					color.value = new Color(
						float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[1], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[2], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[3], NumberFormatInfo.InvariantInfo)
					);
				}
				return color;
			} else if(lead.Equals("hsv", StringComparison.InvariantCultureIgnoreCase)) {
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				if(parms.Length != 3) {
					LogError(context, "Bad hsv color");
					return null;
				}
				// hsv(h, s, v) passes three components, each in Color.HSVToRGB's 0 to 1 range, and
				// stores the resulting RGB color.
				return new OctDatColor {
					context = context,
					value = Color.HSVToRGB(
						float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[1], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[2], NumberFormatInfo.InvariantInfo)
					)
				};
			} else if(lead.Equals("sprite", StringComparison.InvariantCultureIgnoreCase)) {
				// The first part is the path. Each later part is trimmed and read as a margin such
				// as left=4, a mips/nomips, linear/srgb or aniso2/aniso4 flag, or else a
				// FilterMode or TextureWrapMode name matched ignoring case. "sprite(ui/btn.png,
				// left=4, Point)" gives path ui/btn.png, left 4 and Point filtering. An unknown
				// part is logged and the rest are still read.
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				var sprite = new OctDatSprite {
					context = context,
					path = parms[0]
				};
				for(int i = 1; i < parms.Length; i++) {
					var trimmed = parms[i].Trim();
					var kvp = trimmed.Split('=');
					if(kvp.Length == 2) {
						var key = kvp[0].Trim();
						if(key.Equals("left", StringComparison.InvariantCultureIgnoreCase)) {
							sprite.left = int.Parse(kvp[1], NumberStyles.Integer | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
						} else if(key.Equals("right", StringComparison.InvariantCultureIgnoreCase)) {
							sprite.right = int.Parse(kvp[1], NumberStyles.Integer | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
						} else if(key.Equals("bottom", StringComparison.InvariantCultureIgnoreCase)) {
							sprite.bottom = int.Parse(kvp[1], NumberStyles.Integer | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
						} else if(key.Equals("top", StringComparison.InvariantCultureIgnoreCase)) {
							sprite.top = int.Parse(kvp[1], NumberStyles.Integer | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
						}
					} else if(trimmed.Equals("mips", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.mips = true;
					} else if(trimmed.Equals("nomips", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.mips = false;
					} else if(trimmed.Equals("linear", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.linear = true;
					} else if(trimmed.Equals("srgb", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.linear = false;
					} else if(trimmed.Equals("aniso2", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.aniso = 2;
					} else if(trimmed.Equals("aniso4", StringComparison.InvariantCultureIgnoreCase)) {
						sprite.aniso = 4;
					} else if(Enum.TryParse(trimmed, true, out FilterMode mode)) {
						sprite.filter = mode;
					} else if(Enum.TryParse(trimmed, true, out TextureWrapMode wrap)) {
						sprite.wrap = wrap;
					} else {
						LogError(context, "Bad tex param: " + trimmed);
					}
				}
				return sprite;
			} else if(lead.Equals("texture", StringComparison.InvariantCultureIgnoreCase) || lead.Equals("tex", StringComparison.InvariantCultureIgnoreCase)) {
				// Same parameter form as sprite, without margins and with an extra normals flag.
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				var tex = new OctDatTexture {
					context = context,
					path = parms[0]
				};
				for(int i = 1; i < parms.Length; i++) {
					var trimmed = parms[i].Trim();
					if(trimmed.Equals("mips", StringComparison.InvariantCultureIgnoreCase)) {
						tex.mips = true;
					} else if(trimmed.Equals("nomips", StringComparison.InvariantCultureIgnoreCase)) {
						tex.mips = false;
					} else if(trimmed.Equals("linear", StringComparison.InvariantCultureIgnoreCase)) {
						tex.linear = true;
					} else if(trimmed.Equals("srgb", StringComparison.InvariantCultureIgnoreCase)) {
						tex.linear = false;
					} else if(trimmed.Equals("normals", StringComparison.InvariantCultureIgnoreCase)) {
						tex.normals = true;
					} else if(trimmed.Equals("aniso2", StringComparison.InvariantCultureIgnoreCase)) {
						tex.aniso = 2;
					} else if(trimmed.Equals("aniso4", StringComparison.InvariantCultureIgnoreCase)) {
						tex.aniso = 4;
					} else if(Enum.TryParse(trimmed, true, out FilterMode mode)) {
						tex.filter = mode;
					} else if(Enum.TryParse(trimmed, true, out TextureWrapMode wrap)) {
						tex.wrap = wrap;
					} else {
						LogError(context, "Bad tex param: " + trimmed);
					}
				}
				return tex;
			} else if(lead.Equals("vector", StringComparison.InvariantCultureIgnoreCase) || lead.Equals("vec", StringComparison.InvariantCultureIgnoreCase)) {
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				// Two components give a Vector3 with z set to 0; any other count is logged and
				// returns null.
				if(parms.Length == 3) {
					return new OctDatVector {
						context = context,
						value = new Vector3(
							float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
							float.Parse(parms[1], NumberFormatInfo.InvariantInfo),
							float.Parse(parms[2], NumberFormatInfo.InvariantInfo)
						)
					};
				} else if(parms.Length == 2) {
					return new OctDatVector {
						context = context,
						value = new Vector3(
							float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
							float.Parse(parms[1], NumberFormatInfo.InvariantInfo)
						)
					};
				} else {
					LogError(context, "Bad vector");
				}
				return null;
			} else if(lead.Equals("rotation", StringComparison.InvariantCultureIgnoreCase) || lead.Equals("rot", StringComparison.InvariantCultureIgnoreCase)) {
				// rotation(x, y, z) holds Euler angles in degrees, converted with
				// Quaternion.Euler.
				string[] parms = value.Substring(firstParen+1, value.Length-firstParen-2).Split(',');
				if(parms.Length != 3) {
					LogError(context, "Bad rotation");
					return null;
				}
				return new OctDatRotation {
					context = context,
					value = Quaternion.Euler(
						float.Parse(parms[0], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[1], NumberFormatInfo.InvariantInfo),
						float.Parse(parms[2], NumberFormatInfo.InvariantInfo)
					)
				};
			}
		}

		return new OctDatString {
			context = context,
			value = value
		};
	}

	/// <summary>
	/// Parses one file into the shared tables. stack holds the open containers, innermost last, and
	/// top and second are read from it before each line is handled. Each trimmed line is matched
	/// against the forms below in order, and any exception from a line is logged with its position
	/// while parsing continues with the next line.
	/// </summary>
	public void LoadOctDat(string root, string path) {
		var stack = new List<OctDatContainer>();
		var context = new OctDatContext(root, path, 0);
		using (StreamReader infile = File.OpenText(path)) {
			string line;
			while ((line = infile.ReadLine()) != null) {
				// The counter is raised before blank and comment lines are skipped, so reported
				// line numbers match the file.
				context.line++;

				OctDatContainer top = (stack.Count > 0) ? stack[stack.Count-1] : null;
				OctDatContainer second = (stack.Count > 1) ? stack[stack.Count-2] : null;

				line = line.Trim();
				if(line == "" || line.StartsWith("//", StringComparison.InvariantCultureIgnoreCase))
					continue;

				try {
					// Inside the results list of a GrammarResultsNode, every line other than the
					// brackets is a raw list value, so text holding '=', braces or angle brackets
					// is not read as structure there.
					if(top is OctDatList topList && second is OctDatObject secondObj && secondObj.type == "GrammarResultsNode" && secondObj.currentProperty.name == "results" && line != "[" && line != "]") {
						topList.ops.Add(new OctDatListOperation { value = ParseValue(context, line) });
					} else if(line.StartsWith("-(", StringComparison.InvariantCultureIgnoreCase)) {
						// A remove line needs a closing ')', a "==" and an open list. This form
						// and the ?( form are checked before the general '=' form, which they
						// would otherwise match.
						if(line.EndsWith(")", StringComparison.InvariantCultureIgnoreCase) && line.Contains("==") && top is OctDatList) {
							// Splitting on single '=' turns "name == foo" into "name ", "" and "
							// foo", so parts 0 and 2 are the property and the value: "-(name ==
							// foo)" adds a Remove operation matching name against foo.
							string[] parms = line.Substring(2, line.Length-3).Split('=');
							(top as OctDatList).ops.Add(new OctDatListOperation {
								opProp = parms[0].Trim(),
								opValue = parms[2].Trim(),
								op = OctDatListOp.Remove
							});
						} else {
							LogError(context, "Bad remove");
						}
					} else if(line.StartsWith("?(", StringComparison.InvariantCultureIgnoreCase)) {
						// A modify line must end in ") {". It pushes a new object, and the lines
						// up to the matching } fill it as the value of a Modify operation.
						if(line.EndsWith(") {", StringComparison.InvariantCultureIgnoreCase) && line.Contains("==") && top is OctDatList) {
							var modList = (top as OctDatList);
							var obj = new OctDatObject();
							obj.context = context;
							// Length-5 drops the 2-character "?(" and the 3-character ") {", so
							// "?(id == x) {" leaves "id == x".
							string[] parms = line.Substring(2, line.Length-5).Split('=');
							modList.ops.Add(new OctDatListOperation {
								opProp = parms[0].Trim(),
								opValue = parms[2].Trim(),
								op = OctDatListOp.Modify,
								value = obj
							});
							stack.Add(obj);
						} else {
							LogError(context, "Bad modify");
						}
					} else if(line == "{") {
						// Inside a list, { adds a new object as an item. After an open "name ="
						// property it reopens that property's object, so a later block for the
						// same name extends the earlier one. At the top level it starts a root
						// object, which is kept only if an id line registers it.
						if(top is OctDatList) {
							var obj = new OctDatObject();
							obj.context = context;
							stack.Add(obj);
							((OctDatList)top).ops.Add(new OctDatListOperation {
								value = obj
							});
						} else if(top is OctDatObject) {
							var obj = (OctDatObject)top;
							if(obj.currentProperty != null) {
								if(obj.currentProperty.value is OctDatObject prop) {
									stack.Add(prop);
								} else {
									OctDatObject newObj = new OctDatObject();
									newObj.context = context;
									stack.Add(newObj);
									obj.currentProperty.value = newObj;
								}
							} else {
								LogError(context, "Invalid Object Placement");
							}
						} else {
							var obj = new OctDatObject();
							obj.context = context;
							stack.Add(obj);
						}
					} else if(line == "}") {
						// Closing an object checks that the parent's open property holds this very
						// object before clearing it; on a mismatch the line is logged and the
						// object stays on the stack.
						if(top is OctDatObject obj) {
							if(obj.type == null) {
								LogError(context, "Missing type");
							}
							if(obj.currentProperty != null) {
								LogError(context, "Incomplete property: " + obj.currentProperty.name);
								obj.currentProperty = null;
							}
							if(second is OctDatObject parentObj && parentObj.currentProperty != null) {
								if(parentObj.currentProperty.value == obj) {
									parentObj.currentProperty = null;
								} else {
									LogError(context, "Ending Wrong Property: " + parentObj.currentProperty.name);
									continue;
								}
							}
							stack.RemoveAt(stack.Count-1);
						} else {
							LogError(context, "Invalid }");
						}
					} else if(line == "[") {
						// A [ is valid only after an open "name =" property; an existing list is
						// reopened, so new operations are appended to it.
						if(top is OctDatObject obj) {
							if(obj.currentProperty != null) {
								if(obj.currentProperty.value == null) {
									var newList = new OctDatList();
									newList.context = context;
									stack.Add(newList);
									obj.currentProperty.value = newList;
								} else if(obj.currentProperty.value is OctDatList oldList) {
									stack.Add(oldList);
								} else {
									LogError(context, "Invalid List Append");
								}
							} else {
								LogError(context, "Invalid List");
							}
						} else {
							LogError(context, "Invalid List");
						}
					} else if(line == "]") {
						// As with }, the parent's open property is cleared only if it holds this
						// list.
						if(top is OctDatList listObj) {
							if(second is OctDatObject obj && obj.currentProperty != null) {
								if(obj.currentProperty.value == listObj) {
									obj.currentProperty = null;
								} else {
									LogError(context, "Ending Wrong Property: " + obj.currentProperty.name);
									continue;
								}
							}
							stack.RemoveAt(stack.Count-1);
						} else {
							LogError(context, "Invalid ]");
						}
					} else if(line.StartsWith("<", StringComparison.InvariantCultureIgnoreCase) && line.EndsWith(">", StringComparison.InvariantCultureIgnoreCase)) {
						// A bare <id> line becomes a reference item and is accepted only in a
						// list; inside an object, references are written as "name = <id>".
						var reference = new OctDatReference {
							context = context,
							id = line.Substring(1, line.Length-2)
						};
						if(top is OctDatList list) {
							list.ops.Add(new OctDatListOperation { value = reference });
						} else {
							LogError(context, "Reference in invalid location: " + reference.id);
						}
					} else if(line.Contains("=")) {
						// "name =" with nothing after it opens a property whose value follows as a
						// { or [ block. An existing property of that name is reused, and one left
						// open earlier is logged and dropped.
						if(line.EndsWith("=", StringComparison.InvariantCultureIgnoreCase)) {
							var key = line.Substring(0, line.Length-1).Trim();
							if(top is OctDatObject obj) {
								if(obj.currentProperty != null) {
									LogError(context, "Incomplete property: " + obj.currentProperty.name);
									obj.currentProperty = null;
								}
								foreach(var prop in obj.properties) {
									if(prop.name == key) {
										obj.currentProperty = prop;
										break;
									}
								}
								if(obj.currentProperty == null) {
									obj.currentProperty = new OctDatProperty();
									obj.currentProperty.name = key;
									obj.properties.Add(obj.currentProperty);
								}
							} else {
								LogError(context, "Property in invalid location: " + key);
							}
						} else {
							// "name = value" always appends a new property, so a name set twice in
							// one object gives two entries. The split is at the first '=', so
							// later '=' signs stay in the value. With no open container, the line
							// is dropped without a message.
							int sep = line.IndexOf('=');
							string key = line.Substring(0, sep).Trim();
							string val = line.Substring(sep+1, line.Length-sep-1).Trim();
							if(top is OctDatObject obj) {
								if(val.StartsWith("<", StringComparison.InvariantCultureIgnoreCase) && val.EndsWith(">", StringComparison.InvariantCultureIgnoreCase)) {
									obj.properties.Add(new OctDatProperty {
										name = key,
										value = new OctDatReference {
											context = context,
											id = val.Substring(1, val.Length-2)
										}
									});
								} else {
									obj.properties.Add(new OctDatProperty {
										name = key,
										value = ParseValue(context, val)
									});
								}
							} else if(top is OctDatList) {
								LogError(context, "Property in list: " + line);
							}
						}
					} else if(top is OctDatObject obj) {
						// Object-level keywords; the prefixes are matched ignoring case, so "ID
						// foo" and "Type Bar" work too.
						if(line == "abstract") {
							obj.isAbstract = true;
						} else if(line.StartsWith("id ", StringComparison.InvariantCultureIgnoreCase)) {
							string id = line.Substring(3, line.Length-3);
							if(obj.id == null) {
								// When the id is already registered, the block merges into that
								// object. The stub is replaced by it in the parent's open property
								// or in the parent list's last Add operation, and its abstract
								// flag, inherits and type carry over. The registered object then
								// takes the stub's place on the stack, so the block's remaining
								// lines go to it.
								if(objects.TryGetValue(id, out var parentObj)) {
									// Resolve if previously referenced
									if(second is OctDatObject parentObjObj) {
										if(parentObjObj.currentProperty != null && parentObjObj.currentProperty.value == top) {
											// Swapping the value keeps the later } check working,
											// since that check compares the parent's open property
											// value with the object on top of the stack.
											parentObjObj.currentProperty.value = parentObj;
										}
									} else if(second is OctDatList parentObjOpList && parentObjOpList.ops.Count > 0) {
										var parentObjOp = parentObjOpList.ops[parentObjOpList.ops.Count-1];
										if(parentObjOp.op == OctDatListOp.Add && parentObjOp.value == top) {
											parentObjOp.value = parentObj;
										}
									}
									parentObj.isAbstract |= obj.isAbstract;
									if(obj.inherits != null) {
										if(parentObj.inherits == null) {
											parentObj.inherits = new List<string>();
										}
										foreach(var inherit in obj.inherits) {
											if(!parentObj.inherits.Contains(inherit)) {
												parentObj.inherits.Add(inherit);
											}
										}
									}
									if(obj.type != null) {
										// A differing type is accepted only when MaybePromoteType
										// on the registered object returns true; otherwise it is
										// logged.
										if(parentObj.type != obj.type && !parentObj.MaybePromoteType(obj.type)) {
											LogError(context, "Appending object of different type: " + obj.id);
										}
									}
									stack.RemoveAt(stack.Count-1);
									stack.Add(parentObj);
								} else {
									// Add new object
									obj.id = id;
									objects.Add(id, obj);
									objectsList.Add(obj);
								}
							} else {
								LogError(context, "Object with multiple ids: " + obj.id);
							}
						} else if(line.StartsWith("type ", StringComparison.InvariantCultureIgnoreCase)) {
							var newType = line.Substring(5, line.Length-5);
							if(obj.type == null) {
								obj.type = newType;
							} else {
								if(newType != obj.type && !obj.MaybePromoteType(newType)) {
									LogError(context, "Appending object of different type: " + obj.id);
								}
							}
						} else if(line.StartsWith("inherit ", StringComparison.InvariantCultureIgnoreCase)) {
							if(obj.inherits == null) {
								obj.inherits = new List<string>();
							}
							obj.inherits.Add(line.Substring(8, line.Length-8));
						} else {
							LogError(context, "Bad line: " + line);
						}
					} else if(top is OctDatList topOpList) {
						// Any other line inside a list is an item value parsed by ParseValue.
						topOpList.ops.Add(new OctDatListOperation { value = ParseValue(context, line) });
					} else {
						LogError(context, "Bad line: " + line);
					}
				} catch(Exception e) {
					Debug.LogException(e);
					LogError(context, e.ToString());
				}
			}
		}
	}

	/// <summary>
	/// Returns the object registered under id, or null when there is none.
	/// </summary>
	public OctDatObject GetOctDatObject(string id) {
		OctDatObject obj = null;
		this.objects.TryGetValue(id, out obj);
		return obj;
	}
}

/// <summary>
/// Marker attributes that may be placed only on fields and carry no data.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class OctSaveIgnoreField : System.Attribute {}

[AttributeUsage(AttributeTargets.Field)]
public class OctSaveIgnoreInStartup : System.Attribute {}

[AttributeUsage(AttributeTargets.Field)]
public class OctSaveDeprecatedField : System.Attribute {}

/// <summary>
/// Holds one field's compiled getter and setter, both taking the instance as object, plus the
/// field's value on a defaults instance when one is given.
/// </summary>
public class OctSaveFieldInfo {
	public System.Reflection.FieldInfo field;
	public OctSaveTypeInfo typeInfo;
	public object defaultValue;

	public System.Func<object,object> getter {get; private set;}
	public Action<object,object> setter {get; private set;}

	public OctSaveFieldInfo(System.Reflection.FieldInfo field, OctSaveTypeInfo typeInfo, object defaults) {
		this.field = field;
		this.typeInfo = typeInfo;

		var parameterInstance = System.Linq.Expressions.Expression.Parameter(typeof(object), "instance");
		var parameterValue = System.Linq.Expressions.Expression.Parameter(typeof(object), "value");
		// For a field declared on a struct, Unbox addresses the boxed instance itself, so the
		// setter changes the box it is passed rather than a temporary copy.
		System.Linq.Expressions.Expression fieldExp = System.Linq.Expressions.Expression.Field(field.DeclaringType.IsValueType ? System.Linq.Expressions.Expression.Unbox(parameterInstance, field.DeclaringType) : System.Linq.Expressions.Expression.Convert(parameterInstance, field.DeclaringType), field);
		// The value argument is cast to the field type, so passing a value of another type throws
		// when the setter runs.
		System.Linq.Expressions.Expression valueExp = System.Linq.Expressions.Expression.Convert(parameterValue, field.FieldType);
		// An expression cannot write a readonly field here (Nullable's hasValue is one), so those are set through reflection.
		System.Linq.Expressions.Expression assignExp = field.IsInitOnly ? null : System.Linq.Expressions.Expression.Assign(fieldExp, valueExp);

		this.setter = field.IsInitOnly ? field.SetValue : System.Linq.Expressions.Expression.Lambda<System.Action<object, object> > (assignExp, parameterInstance, parameterValue).Compile();

		System.Linq.Expressions.Expression getExp = System.Linq.Expressions.Expression.Convert(fieldExp, typeof (object));
		// getter returns the field value boxed as object.
		this.getter = System.Linq.Expressions.Expression.Lambda<System.Func<object, object>>(getExp, parameterInstance).Compile();

		// Without a defaults object, defaultValue stays null.
		if(defaults != null) {
			this.defaultValue = this.getter.Invoke(defaults);
		}
	}
}
