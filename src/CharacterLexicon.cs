/*
 * Holds a per-character table of generated words, filled once from a type lexicon's morphemes and
 * read back by key.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class CharacterLexicon {
	public Dictionary<string, string> morphemes = new Dictionary<string, string>();

	public CharacterLexicon(CharacterTypeLexicon typeLexicon) {
		foreach (CharacterTypeMorpheme morpheme in typeLexicon.morphemes) {
			// Morphemes without a generator are skipped, and a repeated key keeps the last
			// generated value.
			if (morpheme.generator != null) {
				this.morphemes[morpheme.key] = morpheme.generator.Generate();
			}
		}
	}

	public CharacterLexicon(OctSaveInitializer initializer) {
	}

	/// <summary>
	/// Unknown keys give null rather than throwing.
	/// </summary>
	public string Replacement(string key) {
		if (this.morphemes.TryGetValue(key, out var value)) {
			return value;
		}

		return null;
	}
}
