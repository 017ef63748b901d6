using UnityEngine;

// Base class for components that watch a pref on PrefManager and use its value in some way
// PrefResize, ColorCrossfade, AnimRotate, etc are examples
public abstract class PrefWatcher<T> : MonoBehaviour
{
	public string prefName;
	public Pref<T> pref
	{
		get;
		protected set;
	}

	/// <summary>
	/// Runs in Start so PrefManager.Awake has already filled and loaded allPrefs.
	/// </summary>
	protected virtual void Start()
	{
		if (PrefManager.one != null)
		{
			pref = PrefManager.Get<T>(prefName);
			if (pref == null)
			{
				Debug.LogError($"Couldn't find pref '{prefName}' with type {typeof(T)}", gameObject);
			}
			else
			{
				// Applies the current value once, since OnValueChanged only fires on later
				// changes.
				Set(pref.Value);
				pref.OnValueChanged += Set;
			}
		}
		else
		{
			Debug.LogError("Couldn't find PrefManager", gameObject);
		}
	}

	/// <summary>
	/// Unsubscribes so a destroyed watcher is not called by a pref that outlives it.
	/// </summary>
	protected virtual void OnDestroy()
	{
		if (pref != null)
			pref.OnValueChanged -= Set;
	}

	protected abstract void Set(T newValue);
}
