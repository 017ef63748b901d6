using UnityEngine;

// Literally just calling SetActive on the gameObject
public class HideActive : Hideable
{
	protected override void _Show(float time, LeanTweenType ease)
	{
		// Time and ease are ignored; the change is instant.
		gameObject.SetActive(true);
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		gameObject.SetActive(false);
	}
}
