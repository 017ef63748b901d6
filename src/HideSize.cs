/*
 * Tweens a RectTransform's sizeDelta between the size captured at first Init and shrunkenSize,
 * cancelling any running size tween before starting the next.
 */
using UnityEngine;

// Shows/hides UI elements by scaling between a specified hidden size and the original scale at the start of the game
public class HideSize : Hideable
{
	public Vector2 shrunkenSize = new Vector2(-1, -1);
	public bool verbose;

	Vector2 originalSize;
	int tweenID;
	bool initialized;

	void Awake()
	{
		Init();
	}

	/// <summary>
	/// Runs from Awake and from each show or hide, so the original size is captured only once. A
	/// negative shrunken component keeps that axis: (-1, 20) with an original of (200, 50) becomes
	/// (200, 20), so only the height shrinks.
	/// </summary>
	void Init()
	{
		if (!initialized)
		{
			initialized = true;
			originalSize = GetComponent<RectTransform>().sizeDelta;
			if (shrunkenSize.x < 0)
				shrunkenSize.x = originalSize.x;
			if (shrunkenSize.y < 0)
				shrunkenSize.y = originalSize.y;
		}
	}

	protected override void _Show(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.size(rect, originalSize, time).setEase(ease).uniqueId;
		if (verbose)
			Debug.Log("Showing to " + originalSize);
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.size(rect, shrunkenSize, time).setEase(ease).uniqueId;
		if (verbose)
			Debug.Log("Hiding to " + shrunkenSize);
	}
}
