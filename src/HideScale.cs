using UnityEngine;

// Shows/hides UI elements by scaling between a specified hidden value and the original scale at the start of the game
public class HideScale : Hideable
{
	public Vector3 hiddenScale = Vector3.zero;
	public bool scaleIsRelative = true;

	Vector3 originalScale;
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
			originalScale = GetComponent<RectTransform>().localScale;
		}
	}

	protected override void _Show(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.scale(rect, originalScale, time).setEase(ease).uniqueId;
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		Init();
		RectTransform rect = GetComponent<RectTransform>();
		LeanTween.cancel(tweenID);
		// In relative mode, example: original 2 with hiddenScale 0.5 gives 1; otherwise the hidden
		// scale is absolute.
		Vector3 defaultScale = scaleIsRelative ? originalScale : Vector3.one;
		// Vector3.Scale multiplies per component.
		tweenID = LeanTween.scale(rect, Vector3.Scale(hiddenScale, defaultScale), time).setEase(ease).uniqueId;
	}
}
