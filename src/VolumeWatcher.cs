using UnityEngine;

// Component to watch a volume pref on PrefManager and set an AudioSource's volume accordingly
public class VolumeChannelWatcher : PrefWatcher<float>
{
	public AudioSource channel;
	public float scale = 1f;

	protected override void Set(float newValue)
	{
		// Example: pref 0.8 with scale 0.5 gives volume 0.4.
		channel.volume = newValue * scale;
	}
}

// Component to watch a volume pref on PrefManager and set the master volume using it
// Typically also puts the master volume on top of other channel volumes, but decoupled to keep from messing with channel volumes
public class VolumeMasterWatcher : PrefWatcher<float>
{
	public float scale = 1f;

	protected override void Set(float newValue)
	{
		// Sets the global listener volume, which affects every AudioSource at once.
		AudioListener.volume = newValue * scale;
	}
}
