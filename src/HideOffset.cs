using UnityEngine;

// Shows/hides UI elements by moving their anchors to or from their ideal position, i.e. where they were on startup
public class HideOffset : Hideable
{
	public Vector2 offset;

	Vector2 origin;
	int tweenID;
	bool initialized;

	void Awake()
	{
		Init();
	}

	void Init()
	{
		if (!initialized)
		{
			initialized = true;
			// The start position is captured once; offsets are always measured from it.
			origin = GetComponent<RectTransform>().anchoredPosition;
		}
	}

	protected override void _Show(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		// Cancels the previous move so a quick show then hide does not overlap.
		tweenID = LeanTween.move(rect, origin, time).setEase(ease).uniqueId;
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.move(rect, origin + offset, time).setEase(ease).uniqueId;
	}
}
