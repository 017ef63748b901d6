using UnityEngine;

namespace Calvabex.Custom
{
    /// <summary>
    /// A sound with variants; PlaySound(n) plays variant n, or the last one there is. Without
    /// variants it plays the AudioSource on its own object.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class SoundEffect : MonoBehaviour
    {
        public AudioSource[] variants = new AudioSource[0];

        public void PlaySound(int variant = 0)
        {
            if (variants.Length == 0)
                GetComponent<AudioSource>().Play();
            else
                variants[System.Math.Min(variant, variants.Length - 1)].Play();
        }
    }
}
