using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Component to format an int / float with string.Format; easiest to use to format a UI Slider's value as something that can be displayed by a UI Text
/// </summary>
public class FormatNum : MonoBehaviour
{
	public string template = "{0:n0}";
	/// <summary>
	/// Example: 0.75 with scale 100 and template "{0:n0}%" gives "75%".
	/// </summary>
	public float scale = 1f; // Scale by this before formatting; e.g. if percentage is 0.75, scaling by 100 and formatting as "{0:n0}%" would look like 75%
	public InputField.SubmitEvent onFormat;

	public void Format(float val)
	{
		// A malformed template makes string.Format throw a FormatException.
		string result = string.Format(template, val * scale);
		onFormat.Invoke(result);
	}
}
