/*
 * Shows and hides a UI element by tweening its color between the color it had at startup and
 * hiddenColor, with each new tween cancelling the previous one.
 */
using UnityEngine;
using UnityEngine.UI;

public class HideColor : Hideable
{
	public Color hiddenColor = Color.black;

	protected Color originalColor;
	protected int tweenID;
	protected bool initialized;

	protected virtual void Awake()
	{
		Init();
	}

	/// <summary>
	/// The flag makes sure the startup color is captured only once. An Image takes priority over a
	/// RawImage, and with neither present white is used as the shown color.
	/// </summary>
	protected virtual void Init()
	{
		if (!initialized)
		{
			initialized = true;
			Image image = GetComponent<Image>();
			if (image == null)
			{
				RawImage rawImage = GetComponent<RawImage>();
				originalColor = (rawImage == null)? Color.white : rawImage.color;
			}
			else
				originalColor = image.color;
		}
	}

	protected override void _Show(float time, LeanTweenType ease)
	{
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.color(GetComponent<RectTransform>(), originalColor, time).setEase(ease).uniqueId;
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.color(GetComponent<RectTransform>(), hiddenColor, time).setEase(ease).uniqueId;
	}
}
