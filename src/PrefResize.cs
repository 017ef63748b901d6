using UnityEngine;

// Resize a gameObject based on a bool pref (conveniently controlling UI "Enlarge Text" option)
public class PrefResize : PrefWatcher<bool>
{
	public Vector3 onSize = Vector3.one;
	public Vector3 offSize = Vector3.one;

	public bool scalesAreRelative = true; // If true, onSize/offSize multiply the original scale; if false, they are used as the scale directly

	protected Vector3 originalScale;
	protected bool initialized;

	public PrefResize()
	{
		// Set in the constructor so a newly added component defaults to the enlarge-text pref.
		prefName = "UI.Enlarge";
	}

	protected void Init()
	{
		if (!initialized)
		{
			// Captured on first Set only, so later scale changes never compound.
			originalScale = transform.localScale;
			initialized = true;
		}
	}

	/// <summary>
	/// In relative mode, example: original (2,2,1) with onSize (1.5,1.5,1) gives (3,3,1).
	/// </summary>
	protected override void Set(bool newValue)
	{
		if (scalesAreRelative)
		{
			Init();
			transform.localScale = originalScale.ComponentMultiply(newValue ? onSize : offSize);
		}
		else
		{
			transform.localScale = newValue ? onSize : offSize;
		}
	}
}
