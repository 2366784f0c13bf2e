/*
 * Named data entry pairing a name with a quest class. The name serves as display text, log text
 * and save key, and importance is a fixed 0.75.
 */
using System;

public class QuestType : ISubject, IOctSaveAsDataRef, IGrammarIsDefectiveNoun
{
	public string name;

	public Type questClass;

	public QuestType(string name, Type questClass)
	{
		this.name = name;
		this.questClass = questClass;
	}

	public float GetImportance(float opinionDot = 0f)
	{
		return 0.75f;
	}

	public string GetName()
	{
		return name;
	}

	public string GetLogName()
	{
		return name;
	}

	string IOctSaveAsDataRef.DataRefKey()
	{
		return name;
	}

	Type IOctSaveAsDataRef.DataRefType()
	{
		return typeof(QuestType);
	}

	public override string ToString()
	{
		return name;
	}

	public bool IsDefectiveNoun(OctScriptContext context)
	{
		return true;
	}
}
