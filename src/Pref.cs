using System;
using System.Collections.Generic;
using UnityEngine;

// A setting kept by PrefManager and saved through PlayerPrefs under the key PrefManager builds from saveVersion and name
[Serializable]
public abstract class Pref
{
	public string name;
	public int saveVersion;

	public abstract void Load(string key);
	public abstract void Save(string key);
}

[Serializable]
public abstract class Pref<T> : Pref
{
	public T defaultValue;

	[NonSerialized]
	T value;
	[NonSerialized]
	bool assigned;

	/// <summary>
	/// Raised only when Value really changes, with the new value.
	/// </summary>
	public event Action<T> OnValueChanged;

	/// <summary>
	/// defaultValue until loaded or set.
	/// </summary>
	public virtual T Value
	{
		get
		{
			return assigned ? value : defaultValue;
		}
		set
		{
			T old = Value;
			this.value = value;
			assigned = true;
			if (!EqualityComparer<T>.Default.Equals(old, value) && OnValueChanged != null)
				OnValueChanged(value);
		}
	}

	/// <summary>
	/// A key that was never saved (e.g. after a saveVersion change) gives defaultValue.
	/// </summary>
	public override void Load(string key)
	{
		Value = PlayerPrefs.HasKey(key) ? Read(key) : defaultValue;
	}

	public override void Save(string key)
	{
		Write(key, Value);
	}

	protected abstract T Read(string key);
	protected abstract void Write(string key, T newValue);
}

[Serializable]
public class FloatPref : Pref<float>
{
	protected override float Read(string key)
	{
		return PlayerPrefs.GetFloat(key, defaultValue);
	}

	protected override void Write(string key, float newValue)
	{
		PlayerPrefs.SetFloat(key, newValue);
	}
}

[Serializable]
public class IntPref : Pref<int>
{
	protected override int Read(string key)
	{
		return PlayerPrefs.GetInt(key, defaultValue);
	}

	protected override void Write(string key, int newValue)
	{
		PlayerPrefs.SetInt(key, newValue);
	}
}

// Saved as the int 1 or 0, since PlayerPrefs has no bools
[Serializable]
public class BoolPref : Pref<bool>
{
	protected override bool Read(string key)
	{
		return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) != 0;
	}

	protected override void Write(string key, bool newValue)
	{
		PlayerPrefs.SetInt(key, newValue ? 1 : 0);
	}
}
