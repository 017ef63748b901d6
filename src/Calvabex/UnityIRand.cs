using UnityEngine;

namespace Calvabex
{
    /// <summary>
    /// IRand drawing from Unity's shared generator. Bots may think on their own threads, so the
    /// calls are serialized.
    /// </summary>
    public class UnityIRand : IRand
    {
        public static readonly IRand Instance = new UnityIRand();

        private readonly object sync = new object();

        public int RandInt(int maxExclusive)
        {
            return RandInt(0, maxExclusive);
        }

        public int RandInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                // An empty range gives its start, as System.Random does (RemoveRandom relies on it).
                return minInclusive;
            }
            lock (sync)
            {
                return UnityEngine.Random.Range(minInclusive, maxExclusive);
            }
        }

        public float RandFloat()
        {
            lock (sync)
            {
                float value = UnityEngine.Random.value;
                // Random.value includes 1; IRand promises [0,1).
                return value >= 1f ? 0f : value;
            }
        }

        public float RandFloat(float minInclusive, float maxExclusive)
        {
            return minInclusive + RandFloat() * (maxExclusive - minInclusive);
        }
    }
}
