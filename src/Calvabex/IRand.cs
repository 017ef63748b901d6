namespace Calvabex
{
    /// <summary>
    /// A source of random numbers that RandUtil's helpers draw from (SysIRand wraps System.Random).
    /// </summary>
    public interface IRand
    {
        int RandInt(int maxExclusive);
        int RandInt(int minInclusive, int maxExclusive);
        /// <summary>In [0,1).</summary>
        float RandFloat();
        float RandFloat(float minInclusive, float maxExclusive);
    }
}
