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

	/// <summary>
	/// The snap to hidden switches the object off, which would stop the base class's coroutine
	/// before it shows again, so both happen at once.
	/// </summary>
	public override void AnimateShow(float time, LeanTweenType ease)
	{
		Hide(0f, LeanTweenType.linear);
		Show(time, ease);
	}
}
