/*
 * Gives every hide/show component one shared API. The overloads fill in defaultTime and
 * defaultEase and funnel into Show(time, ease) or Hide(time, ease), which call the subclass's
 * _Show or _Hide and then update Hidden and raise events. Hidden starts false, so an object counts
 * as shown until it is first hidden.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Events;

// Base class for components that hide and show UI elements, e.g. menu sections or tooltips
public abstract class Hideable : MonoBehaviour
{
	public float defaultTime = 0.4f;
	public LeanTweenType defaultEase = LeanTweenType.easeInOutQuart;
	public bool hideOnStart = false;

	public event System.Action<float, LeanTweenType> onShow;
	public event System.Action<float, LeanTweenType> onHide;
	public event System.Action<bool, float, LeanTweenType> onChange;
	public virtual bool Hidden
	{
		get;
		protected set;
	}

	/// <summary>
	/// A zero-time hide snaps to the hidden state at startup, and because Hidden starts false this
	/// also raises onChange.
	/// </summary>
	protected virtual void Start ()
	{
		if (hideOnStart)
			Hide(0);
	}

	public virtual void Show()
	{
		Show(defaultTime, defaultEase);
	}

	public virtual void Hide()
	{
		Hide(defaultTime, defaultEase);
	}

	public virtual void Show(float time)
	{
		Show(time, defaultEase);
	}

	public virtual void Hide(float time)
	{
		Hide(time, defaultEase);
	}

	public virtual void Show(float time, LeanTweenType ease)
	{
		// The visual change runs on every call, but onChange fires only when Hidden actually
		// flips. onShow fires every time, so repeating Show raises onShow again but not onChange.
		_Show(time, ease);
		if (Hidden)
		{
			Hidden = false;
			if (onChange != null)
				onChange(Hidden, time, ease);
		}
		if (onShow != null)
			onShow(time, ease);
	}

	public virtual void Hide(float time, LeanTweenType ease)
	{
		_Hide(time, ease);
		if (!Hidden)
		{
			Hidden = true;
			if (onChange != null)
				onChange(Hidden, time, ease);
		}
		if (onHide != null)
			onHide(time, ease);
	}

	protected abstract void _Show(float time, LeanTweenType ease);
	protected abstract void _Hide(float time, LeanTweenType ease);

	public virtual void SetHidden(bool hidden, float time, LeanTweenType ease)
	{
		if (hidden)
			Hide(time, ease);
		else
			Show(time, ease);
	}

	public virtual void SetHidden(bool hidden)
	{
		SetHidden(hidden, defaultTime, defaultEase);
	}

	public virtual void SetVisible(bool visible, float time, LeanTweenType ease)
	{
		SetHidden(!visible, time, ease);
	}

	public virtual void SetVisible(bool visible)
	{
		SetHidden(!visible);
	}

	/// <summary>
	/// Reads the tracked Hidden flag rather than the visual state, so it flips relative to the last
	/// Show or Hide call.
	/// </summary>
	public virtual void Toggle(float time, LeanTweenType ease)
	{
		SetHidden(!Hidden, time, ease);
	}

	public virtual void Toggle()
	{
		SetHidden(!Hidden, defaultTime, defaultEase);
	}

	public virtual void AnimateShow()
	{
		AnimateShow(defaultTime, defaultEase);
	}

	public virtual void AnimateHide()
	{
		AnimateHide(defaultTime, defaultEase);
	}

	public virtual void AnimateShow(float time)
	{
		AnimateShow(time, defaultEase);
	}

	public virtual void AnimateHide(float time)
	{
		AnimateHide(time, defaultEase);
	}

	public virtual void AnimateShow(float time, LeanTweenType ease)
	{
		StartCoroutine(DoAnimateShow(time, ease));
	}

	public virtual void AnimateHide(float time, LeanTweenType ease)
	{
		StartCoroutine(DoAnimateHide(time, ease));
	}

	/// <summary>
	/// Snaps to hidden first so the animation always starts from the hidden state. The coroutine
	/// runs on this component, so the object must be active.
	/// </summary>
	protected virtual IEnumerator DoAnimateShow(float time, LeanTweenType ease)
	{
		Hide(0f, LeanTweenType.linear);
		yield return null; // Don't ask me why, but something to do with UI rebuilding doesn't happen immediately and messes up the bounds; wait a frame
		Show(time, ease);
	}

	protected virtual IEnumerator DoAnimateHide(float time, LeanTweenType ease)
	{
		Show(0f, LeanTweenType.linear);
		yield return null;
		Hide(time, ease);
	}
}
