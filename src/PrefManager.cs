using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

// Singleton that keeps a list of all prefs and taps into UnityEngine.PlayerPrefs to facilitate saving between sessions
public class PrefManager : MonoBehaviour
{
	/// <summary>
	/// Set from the constructor, so the last PrefManager instance constructed wins; PrefWatcher and
	/// PrefHide read this in Start.
	/// </summary>
	public static PrefManager one;
	public string savePrefix = "Pref.";

	public List<FloatPref> floatPrefs;
	public List<IntPref> intPrefs;
	public List<BoolPref> boolPrefs;
	public Dictionary<string, Pref> allPrefs;

	protected string saveStringSeparator = ".";

	public PrefManager()
	{
		one = this;
	}

	/// <summary>
	/// Helper for getting a pref from the dictionary
	/// </summary>
	public static Pref<T> Get<T>(string prefName)
	{
		// Returns null for an unknown or unset name, and when the pref exists but is not a Pref<T>.
		Pref pref;
		return prefName != null && one.allPrefs.TryGetValue(prefName, out pref) ? pref as Pref<T> : null;
	}

	public static FloatPref fPref(string name)
	{
		return one.allPrefs[name] as FloatPref;
	}

	/// <summary>
	/// An unknown name still throws from the dictionary lookup; the default only covers a pref that
	/// is not a FloatPref.
	/// </summary>
	public static float fVal(string name, float defaultValue=0f)
	{
		FloatPref pref = fPref(name);
		if (pref != null)
			return pref.Value;
		return defaultValue;
	}

	public virtual void LoadAll()
	{
		foreach (Pref p in allPrefs.Values)
		{
			p.Load(Key(p));
		}

		Debug.Log(allPrefs.Count + " Prefs loaded");
	}

	public virtual void SaveAll()
	{
		foreach (Pref p in allPrefs.Values)
		{
			p.Save(Key(p));
		}

		// Flushes PlayerPrefs to disk; without it values written by each Save might be lost if the
		// process ends abruptly.
		PlayerPrefs.Save();
		Debug.Log(allPrefs.Count + " Prefs saved");
	}

	protected virtual string Key(Pref p)
	{
		// Example: prefix "Pref.", saveVersion 2, name "Volume" gives "Pref.2.Volume", so changing
		// saveVersion makes old saved values unreachable.
		return savePrefix + p.saveVersion + saveStringSeparator + p.name;
	}

	protected virtual void Awake()
	{
		// Built here rather than in the field initializer so every Awake starts from an empty
		// dictionary before loading.
		allPrefs = new Dictionary<string, Pref>();
		AddPrefsToDictionary();
		LoadAll();
	}

	protected virtual void AddPrefsToDictionary()
	{
		foreach (Pref p in floatPrefs)
			AddPref(p);
		foreach (Pref p in intPrefs)
			AddPref(p);
		foreach (Pref p in boolPrefs)
			AddPref(p);
	}

	protected virtual void AddPref(Pref p)
	{
		// Dictionary.Add throws on a duplicate name, so pref names must be unique across all three
		// lists.
		allPrefs.Add(p.name, p);
	}

	protected virtual void OnApplicationQuit()
	{
		SaveAll();
	}
}
