using UnityEngine;
using UnityEngine.UI;

// Any color-tintable uGUI component, that uses the Unity crossfade system
// A white mult means no change, while e.g. (1, 1, 1, 0) means invisible but same color
// Note: Things like RawImages do not support the crossfade system
[RequireComponent(typeof(Graphic))]
public class HideColorCrossfade : Hideable
{
	public Color visibleMult = Color.white;
	public Color hiddenMult = Color.black;

	bool faded;

	protected override void Start()
	{
		base.Start();
		// If nothing has faded yet, applies the visible multiplier instantly so the starting tint
		// matches the shown state.
		if (!faded)
			_Show(0, LeanTweenType.linear);
	}

	protected override void _Show(float time, LeanTweenType ease)
	{
		Graphic graphic = GetComponent<Graphic>();
		// Multiplies the Graphic's colour instead of replacing it; white leaves it unchanged.
		graphic.CrossFadeColor(visibleMult, time, true, true);
		faded = true;
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		Graphic graphic = GetComponent<Graphic>();
		graphic.CrossFadeColor(hiddenMult, time, true, true);
		faded = true;
	}
}
