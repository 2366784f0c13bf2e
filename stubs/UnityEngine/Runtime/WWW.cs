// Stand-in for the Unity engine (UnityEngine): the old web loader (WWW), for local files; done at once, audio comes back as a silent clip.
using System;
using System.IO;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction, IDisposable
	{
		readonly string url;

		public WWW(string url) { this.url = url; }

		public bool isDone => true;

		public override bool keepWaiting => false;

		// A silent clip named after the file.
		public AudioClip GetAudioClip(bool threeD, bool stream) => new AudioClip { name = Path.GetFileNameWithoutExtension(url) };

		public void Dispose() { }
	}
}
