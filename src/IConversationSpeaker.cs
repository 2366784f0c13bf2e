/*
 * Speaker contract for conversations: name, short name, title, voice, pitch, portrait and color
 * getters, plus begin and end calls taking a type string.
 */
using UnityEngine;

public interface IConversationSpeaker
{
	string GetName();

	string GetShortName();

	string GetTitle();

	string GetVoice();

	float GetPitch();

	Texture GetPortrait();

	Color GetColor();

	void BeginSpeaking(string type);

	void EndSpeaking(string type);
}
