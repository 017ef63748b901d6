using UnityEngine;

// Hide/show a gameObject based on a bool pref (conveniently controlling UI "Enlarge Text" option)
public class PrefHide : HideGroup
{
	public string prefName = "UI.Enlarge";
	public Pref<bool> pref
	{
		get;
		protected set;
	}

	protected override void Start()
	{
		// Base Start may hide instantly via hideOnStart before the pref value is applied below.
		base.Start();

		if (PrefManager.one != null)
		{
			pref = PrefManager.Get<bool>(prefName);
			if (pref == null)
			{
				Debug.LogError($"Couldn't find bool pref '{prefName}'", gameObject);
			}
			else
			{
				// Zero time applies the saved state without animating on startup.
				SetHidden(pref.Value, 0f, defaultEase);
				pref.OnValueChanged += SetHidden;
			}
		}
		else
		{
			Debug.LogError("Couldn't find PrefManager", gameObject);
		}
	}

	/// <summary>
	/// Removes the handler so the pref does not call into this destroyed object.
	/// </summary>
	protected virtual void OnDestroy()
	{
		if (pref != null)
			pref.OnValueChanged -= SetHidden;
	}
}
