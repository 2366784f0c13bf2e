/*
 * A list of named audio handles. AddHandle appends name and handle pairs, and GetHandle returns
 * the handle of the first pair with a matching name, or null if none matches. The IList members
 * forward to the inner List<AudioBankHandle>, so values passed through them must be
 * AudioBankHandle entries.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class AudioBank : IList
{
	public void AddHandle(string name, IAudioHandle handle)
	{
		// Duplicate names are allowed, but GetHandle only ever returns the earliest one.
		AudioBankHandle entry = new AudioBankHandle();
		entry.name = name;
		entry.handle = handle;
		handles.Add(entry);
	}

	public IAudioHandle GetHandle(string name)
	{
		foreach (var handle in handles)
		{
			if (handle.name == name)
				return handle.handle;
		}
		return null;
	}

	List<AudioBankHandle> handles = new List<AudioBankHandle>();
	public bool IsFixedSize { get { return ((IList) handles).IsFixedSize; } }
	public bool IsReadOnly { get { return ((IList) handles).IsReadOnly; } }
	public int Count { get { return ((ICollection) handles).Count; } }
	public bool IsSynchronized { get { return ((ICollection) handles).IsSynchronized; } }
	public object SyncRoot { get { return ((ICollection) handles).SyncRoot; } }
	/// <summary>
	/// The indexer yields the AudioBankHandle entry, not the IAudioHandle inside it.
	/// </summary>
	public object this[int index] { get { return ((IList) handles)[index]; } set { ((IList) handles)[index] = value; } }

	public int Add(object value)
	{
		return ((IList) handles).Add(value);
	}

	public void Clear()
	{
		((IList) handles).Clear();
	}

	public bool Contains(object value)
	{
		return ((IList) handles).Contains(value);
	}

	public int IndexOf(object value)
	{
		return ((IList) handles).IndexOf(value);
	}

	public void Insert(int index, object value)
	{
		((IList) handles).Insert(index, value);
	}

	public void Remove(object value)
	{
		((IList) handles).Remove(value);
	}

	public void RemoveAt(int index)
	{
		((IList) handles).RemoveAt(index);
	}

	public void CopyTo(System.Array array, int index)
	{
		((ICollection) handles).CopyTo(array, index);
	}

	public IEnumerator GetEnumerator()
	{
		return ((IList)handles).GetEnumerator();
	}
}
