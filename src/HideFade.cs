/*
 * Tweens CanvasGroup alpha between the two alpha fields, and the stored tween id lets each new
 * show or hide cancel the fade that is still running.
 */
using UnityEngine;
using UnityEngine.UI;

// Uses CanvasGroup to adjust alpha, useful for showing/hiding UI elements
[RequireComponent(typeof(CanvasGroup))]
public class HideFade : Hideable
{
	public float normalAlpha = 1f;
	public float hiddenAlpha = 0f;

	int tweenID;

	protected override void _Show(float time, LeanTweenType ease)
	{
		CanvasGroup group = GetComponent<CanvasGroup>();
		// Input switches when the fade starts, so a hiding element stops taking clicks at once and
		// a showing one takes them while still fading in.
		group.interactable = true;
		group.blocksRaycasts = true;
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.alphaCanvas(group, normalAlpha, time).setEase(ease).uniqueId;
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		CanvasGroup group = GetComponent<CanvasGroup>();
		group.interactable = false;
		group.blocksRaycasts = false;
		LeanTween.cancel(tweenID);
		tweenID = LeanTween.alphaCanvas(group, hiddenAlpha, time).setEase(ease).uniqueId;
	}
}
