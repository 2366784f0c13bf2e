/*
 * Keeps a string-keyed bag of objects that script operations read and write, and expands {key} and
 * {key.accessor} tokens in text from it. Contexts are pooled and reference counted:
 * AllocateContext returns a pooled or new context holding one reference, Reference adds holders,
 * and the Free that reaches zero clears the values and puts the context back in the static pool.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class OctScriptContext {
	[OctSaveIgnoreField]
	static List<OctScriptContext> contextPool = new List<OctScriptContext>();

	int references;

	/// <summary>
	/// Lets callers write using (var c = AllocateScopedContext()) and pass c wherever an
	/// OctScriptContext is expected through the implicit conversion; a default value has a null
	/// context, which Dispose skips.
	/// </summary>
	public struct OctScriptScopedContext : System.IDisposable {
		public OctScriptContext context { get; private set; }

		public static implicit operator OctScriptContext(OctScriptScopedContext value) {
			return value.context;
		}

		public OctScriptScopedContext(OctScriptContext context) {
			this.context = context;
		}

		public void Dispose() {
			if (context != null) {
				context.Free();
			}
		}
	}

	public static OctScriptContext AllocateContext() {
		if (contextPool.Count > 0) {
			OctScriptContext value = contextPool[0];
			contextPool.RemoveAt(0);
			// Pooled contexts were cleared on release and come back empty; the count restarts at 1
			// like a new one.
			value.references = 1;
			return value;
		}
		return new OctScriptContext();
	}

	static void FreeContext(OctScriptContext context) {
		context.Clear();
		contextPool.Add(context);
	}

	public static OctScriptScopedContext AllocateScopedContext() {
		return new OctScriptScopedContext(AllocateContext());
	}

	Dictionary<string, object> values = new Dictionary<string, object>();

	public OctScriptContext() {
		references = 1;
	}

	/// <summary>
	/// Leaves the reference count at zero, unlike the parameterless constructor.
	/// </summary>
	public OctScriptContext(OctSaveInitializer initializer) {
	}

	public void Reference() {
		references++;
	}

	public void Free() {
		// Example: allocate (1), Reference (2), Free (1), Free (0) pools it, after which a later
		// AllocateContext may hand the same instance out again.
		if (--references == 0) {
			FreeContext(this);
		}
	}

	public OctScriptContext Clone() {
		var newContext = AllocateContext();
		// The pairs go into a new dictionary, so later sets on either context stay separate, while
		// the stored objects themselves are shared.
		newContext.values = new Dictionary<string, object>(this.values);
		return newContext;
	}

	/// <summary>
	/// Sets a value in this Context. Keys probably should be customary for their value type. Values can be anything.
	/// </summary>
	public void SetValue(string key, object value) {
		values[key] = value;
	}

	/// <summary>
	/// Removes a key from the Context if present.
	/// </summary>
	public void RemoveValue(string key) {
		values.Remove(key);
	}

	/// <summary>
	/// Returns an object if it exists in this Context. Prefer the templated getter if possible.
	/// </summary>
	public object GetValue(string key) {
		// Dictionary lookups throw on a null key, so a null key answers null here, as do an absent
		// key and a stored null.
		if (key == null) {
			return null;
		}

		object value;
		values.TryGetValue(key, out value);
		return value;
	}

	/// <summary>
	/// Returns an object of Type if it exists at the key in this Context.
	/// </summary>
	public Type GetValue<Type>(string key) {
		if (key == null) {
			return default(Type);
		}

		object value;
		values.TryGetValue(key, out value);
		if (value != null) {
			// A stored value of another type throws InvalidCastException; absent or null gives
			// default, e.g. 0 for int.
			return (Type)value;
		}

		return default(Type);
	}

	public void Clear() {
		values.Clear();
	}

	public string ReplaceVars(string line) {
		if (line == null) {
			return null;
		}

		string workingString = line;

		// Matches come from the original line, so inserted text is never rescanned; each Replace
		// swaps every copy of the token, and unresolved tokens stay as written.
		for (Match match = Regex.Match(line, "{.*?}"); match.Success; match = match.NextMatch()) {
			string key = match.Value.Substring(1, match.Value.Length - 2);
			object subValue;
			// An exact key wins even if it contains dots; a key holding null leaves the token and
			// skips the accessor path.
			if (values.TryGetValue(key, out subValue)) {
				if (subValue != null) {
					workingString = workingString.Replace(match.Value, subValue.ToString());
				}
			}
			else {
				// Splits at the last dot: {a.b.plural} looks up a.b with accessor plural, while
				// {a.} is rejected.
				int lastIndex = key.LastIndexOf('.');
				if (lastIndex > -1 && lastIndex < key.Length - 1 && values.TryGetValue(key.Substring(0, lastIndex), out subValue)) {
					string accessor = key.Substring(lastIndex + 1);
					// Only this accessor ignores case; the pawn accessors below compare exactly.
					if (accessor.Equals("plural", System.StringComparison.OrdinalIgnoreCase)) {
						var pluralSubvalue = subValue as IPluralTextSubstitution;
						if (pluralSubvalue != null) {
							workingString = workingString.Replace(match.Value, pluralSubvalue.ToPluralString());
						}
						else if (subValue != null) {
							workingString = workingString.Replace(match.Value, subValue.ToString());
						}
					}
					else if (subValue is PawnContext) {
						PawnContext pawnContext = (PawnContext)subValue;
						if (accessor == "ruler") {
							if (pawnContext.ruler != null) {
								workingString = workingString.Replace(match.Value, pawnContext.ruler.ToString());
							}
						}
						else if (accessor == "kingdom") {
							if (pawnContext.kingdom != null) {
								workingString = workingString.Replace(match.Value, pawnContext.kingdom.ToString());
							}
						}
						else if (pawnContext.pawn != null && pawnContext.pawn.character != null && pawnContext.pawn.character.lexicon != null) {
							var replacement = pawnContext.pawn.character.lexicon.Replacement(accessor);
							if (replacement != null) {
								workingString = workingString.Replace(match.Value, replacement);
							}
						}
					}
					else if (subValue is Pawn) {
						if (((Pawn)subValue).character != null && ((Pawn)subValue).character.lexicon != null) {
							var replacement = ((Pawn)subValue).character.lexicon.Replacement(accessor);
							if (replacement != null) {
								workingString = workingString.Replace(match.Value, replacement);
							}
						}
					}
					else if (subValue is Character) {
						if (((Character)subValue).lexicon != null) {
							var replacement = ((Character)subValue).lexicon.Replacement(accessor);
							if (replacement != null) {
								workingString = workingString.Replace(match.Value, replacement);
							}
						}
					}
				}
			}
		}

		return workingString;
	}
}
