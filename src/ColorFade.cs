using UnityEngine;
using UnityEngine.UI;

// Smoothly change color of a sprite or text over time
public class ColorFade : MonoBehaviour
{
	public Color[] colors;
	public float fadeTime = 1f; // Time fading (not including pauses) from one color to the next
	public float pauseTime;

	public Image[] imagesToColor;
	public Text[] textsToColor;

	Color[] originalImageColors;
	Color[] originalTextColors;

	public bool paused;
	public float time;

	void Start()
	{
		// With no targets assigned it falls back to Image and Text on this object.
		if (imagesToColor.Length == 0 && textsToColor.Length == 0)
		{
			Image image = GetComponent<Image>();
			if (image != null)
				imagesToColor = new Image[] { image };
			Text text = GetComponent<Text>();
			if (text != null)
				textsToColor = new Text[] { text };
			if (imagesToColor.Length == 0 && textsToColor.Length == 0)
			{
				Debug.LogError("No components to color on " + gameObject.name, gameObject);
				// Paused so Update never writes to an empty set of targets.
				paused = true;
			}
		}

		originalImageColors = new Color[imagesToColor.Length];
		for (int i=0; i<imagesToColor.Length; i++)
			originalImageColors[i] = imagesToColor[i].color;
		originalTextColors = new Color[textsToColor.Length];
		for (int i=0; i<textsToColor.Length; i++)
			originalTextColors[i] = textsToColor[i].color;
	}

	void Update()
	{
		// Needs two or more colours; with fewer there is nothing to fade between.
		if (!paused && colors != null && colors.Length >= 2)
		{
			JumpToTime(time + Time.deltaTime);
		}
	}

	public void JumpToTime(float newTime)
	{
		time = newTime;
		float timePerCycle = fadeTime + pauseTime;
		float totalTime = timePerCycle * colors.Length;
		// Negative or runaway time resets to zero rather than looping many times.
		if (time < 0 || time > 10 * totalTime) // Over 10 x total is a big suspicious, something probably got seriously off in here; just skip it
		{
			time = 0;
		}
		else
		{
			// Wrap time around when it exceeds total, so we can run continuously
			while (time >= totalTime)
				time -= totalTime;
		}

		// Example: fadeTime 1 and pauseTime 0.5 give 1.5 per colour; time 2 means colour 1, 0.5
		// into it.
		int startColor = Mathf.FloorToInt(time / timePerCycle);
		int endColor = startColor + 1;
		// The last colour fades back to the first, closing the loop.
		if (endColor >= colors.Length)
			endColor = 0;

		float sinceStart = time - (startColor * timePerCycle);

		Color c = colors[startColor];
		if (sinceStart > pauseTime) // Only actually lerp if we're outside of the pause time at startColor
		{
			// Continuing the example: sinceStart 0.5 equals the pause, so lerpVal is 0.
			float lerpVal = (sinceStart - pauseTime) / fadeTime;
			c = Color.Lerp(colors[startColor], colors[endColor], lerpVal);
		}
		foreach (Image i in imagesToColor)
			i.color = c;
		foreach (Text t in textsToColor)
			t.color = c;
	}

	public void Revert()
	{
		// Pauses first so the next Update does not overwrite the restored colours.
		paused = true;
		for (int i=0; i<imagesToColor.Length; i++)
			imagesToColor[i].color = originalImageColors[i];
		for (int i=0; i<textsToColor.Length; i++)
			textsToColor[i].color = originalTextColors[i];
	}
}
