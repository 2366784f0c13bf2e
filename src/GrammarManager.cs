/*
 * Keeps grammar nodes by id and expands one into finished text. The node's random draw yields a
 * template, and then conditional brackets, nested tags with optional parameters, context variables
 * and carets for capitals are processed in that order. Nested tags recurse through the id
 * overload, so an unknown or empty node shows up as its id in angle brackets.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class GrammarManager : Manager<GrammarManager>
{
	[field: OctSaveIgnoreField]
	public Dictionary<string, GrammarNode> nodes { get; private set; } = new Dictionary<string, GrammarNode> ();

	public void AddNode(GrammarNode node) {
		// A later node with the same id replaces the earlier one.
		this.nodes [node.id] = node;
	}

	public string Resolve(string id, OctScriptContext context) {
		GrammarNode node;
		if (this.nodes.TryGetValue (id, out node)) {
			return this.Resolve (node, context);
		}
		return "<" + id + ">";
	}

	public string Resolve(GrammarNode node, OctScriptContext context) {
		// Each call starts a fresh draw with totalWeight at 0, so weights from separate expansions
		// never mix.
		float totalWeight = 0.0f;
		string result = null;
		node.Resolve (context, ref totalWeight, ref result);
		
		if (result == null || result == "") {
			return "<" + node.id + ">";
		}

		var subresult = result;

		// Handles "[condition?then:else]". The text before '?' names a data object whose instance
		// must be an OctScriptCondition, and a score above zero keeps the then part.
		// "[isNight?dark:bright]" becomes "dark" or "bright", while an unknown condition leaves
		// the brackets as they are.
		var conditionMatch = Regex.Match (result, @"\[.*?\]");
		while (conditionMatch.Success) {
			int separatorIndex = conditionMatch.Value.IndexOf ('?');
			if (separatorIndex > 0) {
				int elseIndex = conditionMatch.Value.IndexOf (':');
				if (elseIndex > separatorIndex) {
					var conditionString = conditionMatch.Value.Substring (1, separatorIndex - 1);
					bool replaceWithFirst = false;
					bool replaceWithSecond = false;
					var octDatObject = Manager<OctDatManager>.Instance.GetOctDatObject (conditionString);
					if (octDatObject != null) {
						var conditionObj = octDatObject.Instance () as OctScriptCondition;
						if (conditionObj != null) {
							if (conditionObj.Score (context) > 0.0f) {
								replaceWithFirst = true;
							} else {
								replaceWithSecond = true;
							}
						}
					}

					if (replaceWithFirst) {
						// Replace swaps every identical bracket in subresult at once.
						subresult = subresult.Replace (conditionMatch.Value, conditionMatch.Value.Substring (separatorIndex + 1, elseIndex - separatorIndex - 1));
					} else if (replaceWithSecond) {
						subresult = subresult.Replace (conditionMatch.Value, conditionMatch.Value.Substring (elseIndex + 1, conditionMatch.Value.Length - elseIndex - 2));
					}
				}
			}
			conditionMatch = conditionMatch.NextMatch ();
		}

		// Tags are found in the original result while replacements go into subresult, so a tag
		// that appears only in a discarded branch is resolved but replaces nothing.
		var myMatch = Regex.Match (result, "<.*?>");
		while (myMatch.Success) {
			OctScriptContext nestedContext = context;
			var nodeId = myMatch.Value.Substring (1, myMatch.Value.Length - 2);
			var firstSpace = nodeId.IndexOf (' ');
			// Parameters after the first space, as in "<greeting who=speaker>", go into a cloned
			// context, so the caller's context stays unchanged.
			if (firstSpace > -1) {
				nestedContext = context.Clone ();

				string paramKey = null;
				string paramValue = null;
				// A value that is itself a key in the context passes that key's value on;
				// otherwise the literal text is stored. With who=speaker, the nested node sees who
				// set to whatever speaker holds.
				System.Action pushToContext = delegate() {
					if (paramKey != null && paramValue != null) {
						var pass = nestedContext.GetValue (paramValue);
						if (pass != null) {
							nestedContext.SetValue (paramKey, pass);
						}
						else {
							nestedContext.SetValue (paramKey, paramValue);
						}
					}
				};
				bool hasValue = false;
				bool isQuote = false;
				// Keys collect up to '=', and values collect up to an unquoted space. A quote
				// opens while the value is still empty and closes otherwise, and an '=' with no
				// key before it is ignored.
				for (int i = firstSpace; i < nodeId.Length; ++i) {
					if (hasValue) {
						switch (nodeId [i]) {
						case ' ':
							if (isQuote) {
								paramValue += nodeId [i];
							} else {
								pushToContext ();
								paramKey = null;
								paramValue = null;
								hasValue = false;
							}
							break;
						case '"':
							if (paramValue == null) {
								isQuote = true;
							} else {
								isQuote = false;
							}
							break;
						default:
							paramValue += nodeId [i];
							break;
						}
					} else {
						switch (nodeId [i]) {
						case ' ':
							paramKey = null;
							paramValue = null;
							hasValue = false;
							break;
						case '=':
							if (paramKey != null) {
								hasValue = true;
							}
							break;
						default:
							paramKey += nodeId [i];
							break;
						}
					}
				}
				// Stores the last pair, which has no trailing space to trigger the push.
				pushToContext ();

				nodeId = nodeId.Substring (0, firstSpace);
			}

			subresult = subresult.Replace (myMatch.Value, Manager<GrammarManager>.Instance.Resolve (nodeId, nestedContext));

			// Only clones are freed; the caller keeps ownership of context.
			if (nestedContext != context) {
				nestedContext.Free ();
			}
			
			myMatch = myMatch.NextMatch ();
		}

		subresult = context.ReplaceVars (subresult);
		
		// The lazy pattern matches just the caret. Each pass drops it, uppercases the next
		// character and searches again from the start, so "^the fox" becomes "The fox".
		var match = Regex.Match (subresult, @"\^.*?");
		while (match.Success) {
			subresult = subresult.Substring(0, match.Index) + subresult.Substring(match.Index + 1, 1).ToUpper() + subresult.Substring(match.Index + 2);
			match = Regex.Match (subresult, @"\^.*?");
		}


		return subresult;
	}
}
