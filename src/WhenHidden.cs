/*
 * Relays a Hideable's onShow and onHide events to UnityEvents set in the inspector, defaulting to
 * a Hideable on the same object.
 */
using UnityEngine;
using UnityEngine.Events;

// Sets off a UnityEvent when a Hideable becomes hidden or shown
public class WhenHidden : MonoBehaviour
{
	public Hideable hideable;

	public UnityEvent OnShow;
	public UnityEvent OnHide;

	void Awake()
	{
		if (hideable == null)
			hideable = GetComponent<Hideable>();
		if (hideable != null)
		{
			// These fire on every Show or Hide call, even when the hidden state does not change.
			hideable.onShow += UponShow;
			hideable.onHide += UponHide;
		}
	}

	void OnDestroy()
	{
		if (hideable != null)
		{
			hideable.onShow -= UponShow;
			hideable.onHide -= UponHide;
		}
	}

	protected void UponShow(float time, LeanTweenType ease)
	{
		OnShow.Invoke();
	}

	protected void UponHide(float time, LeanTweenType ease)
	{
		OnHide.Invoke();
	}
}
