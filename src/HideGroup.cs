using UnityEngine;
using System.Collections.Generic;

using UnityEngine.Events;

// Assigning a bool to this object toggles all Hideables in a list
public class HideGroup : Hideable
{
	public List<Hideable> items;

	public List<Hideable> inverted;

	protected override void _Show(float time, LeanTweenType ease)
	{
		foreach (Hideable hideable in items)
			hideable.Show(time, ease);
		foreach (Hideable invert in inverted)
			invert.Hide(time, ease);
	}

	protected override void _Hide(float time, LeanTweenType ease)
	{
		foreach (Hideable hideable in items)
			hideable.Hide(time, ease);
		foreach (Hideable invert in inverted)
			invert.Show(time, ease);
	}
}
