/*
 * Random helpers built on the IRand interface: in-place full and partial shuffles, random removal,
 * one-pass sampling, subsequence enumeration and a permutation that keeps equal items apart. The
 * System.Random overloads convert their argument implicitly to SysIRand, which maps IRand's ranges
 * onto Random.Next and NextDouble, so both kinds of generator run the same code.
 * RandomExtension.Long reads raw bytes from Random directly instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex
{

public static class RandomExtension {
	/// <summary>
	/// Reinterprets 8 random bytes as a signed Int64, so every 64-bit pattern is possible,
	/// negatives included.
	/// </summary>
	public static long Long(this System.Random rand){
		//Int64 is signed
		var buf = new byte[8];
		rand.NextBytes(buf);
		//use the long/Int64 part
		return BitConverter.ToInt64(buf, 0);
	}
}

public static class IListExt
{

    /// <summary>
    /// Fisher–Yates over [start_inclusive, end_exclusive), where a negative end means list.Count;
    /// each position from the top down swaps with a random index at or below it. Example start 0,
    /// end 3: i = 2 swaps with j in 0..2, then i = 1 with j in 0..1.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list, IRand rand, int start_inclusive = 0, int end_exclusive = -1)
    {
        if (end_exclusive < 0) { end_exclusive = list.Count; }
        for (int i = end_exclusive - 1; i > start_inclusive; i--)
        {
            int j = rand.RandInt(start_inclusive, i + 1);
            var swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }

    public static void Shuffle<T>(this IList<T> list, System.Random random, int start_inclusive = 0, int end_exclusive = -1)
    { list.Shuffle((SysIRand)random, start_inclusive, end_exclusive); }

    /// <summary>
    /// Fills resultCount slots from startIndex with a uniform random pick from the poolCount
    /// elements at startIndex onward. resultCount is clamped to the elements left, a negative
    /// poolCount means all of them, and the pool is widened to at least resultCount. Example: 10
    /// items, resultCount 3, poolCount 5, startIndex 0 swaps slots 0, 1 and 2 with indexes drawn
    /// from [i, 5).
    /// </summary>
    public static void PartialShuffle<T>(this IList<T> list, IRand rand, int resultCount, int poolCount = -1, int startIndex=0)
    {
        if (resultCount > list.Count - startIndex) { resultCount = list.Count - startIndex; }
        if (poolCount < 0) { poolCount = list.Count - startIndex; }
        if (poolCount < resultCount) { poolCount = resultCount; }
        for (int i = startIndex; i - startIndex < resultCount; i++)
        {
            int j = rand.RandInt(i, startIndex + poolCount);
            var swap = list[i];
            list[i] = list[j];
            list[j] = swap;
        }
    }

    public static void PartialShuffle<T>(this IList<T> list, System.Random random, int resultCount, int poolCount = -1, int startIndex = 0)
    { list.PartialShuffle((SysIRand)random, resultCount, poolCount, startIndex); }

    public static T RemoveRandom<T>(this IList<T> list, IRand rand)
    {
        // Uniform index in [0, Count).
        int i = rand.RandInt(list.Count);
        var res = list[i];
        list.RemoveAt(i);
        return res;
    }

    public static T RemoveRandom<T>(this IList<T> list, System.Random random)
    { return list.RemoveRandom((SysIRand) random); }

}

public static class IRandExt
{
	/// <summary>
	/// Shortcut for the range [0, max_exclusive).
	/// </summary>
	public static float RandFloat (this IRand rand, float max_exclusive)
	{
		return rand.RandFloat (0f, max_exclusive);
	}
}

public class SysIRand : IRand
{
    public SysIRand(Random random){ r = random; }
    public Random r { get; protected set; }

    /// <summary>
    /// Each conversion allocates a new wrapper around the same Random, so draws advance that shared
    /// generator.
    /// </summary>
    public static implicit operator SysIRand(Random random){ return new SysIRand(random); }

    public int RandInt (int max_exclusive)
    { return r.Next(max_exclusive); }

    public int RandInt (int min_inclusive, int max_exclusive)
    { return r.Next(min_inclusive, max_exclusive); }

    public float RandFloat ()
    {  return (float)r.NextDouble(); }

    /// <summary>
    /// Scales NextDouble's [0, 1) onto [min, max): min 2, max 5 and a draw of 0.5 give 3.5.
    /// </summary>
    public float RandFloat (float min_inclusive, float max_exclusive)
	{ return (float)(r.NextDouble() * (max_exclusive - min_inclusive) + min_inclusive); }
}

public static class IEnumerableExt
{
    
    public static IEnumerable<T> Yield<T> (this T item) // Always yields exactly 1 element.
    {
        yield return item;
    }
    
    /// <summary>
    /// Counts elements of firstGroup found in secondGroup, stopping once minOverlap is reached;
    /// duplicates in firstGroup each count, so [a, a] against [a] meets minOverlap 2. secondGroup
    /// is searched once per element.
    /// </summary>
    public static bool HasOverlap<T> (this IEnumerable<T> firstGroup, IEnumerable<T> secondGroup, int minOverlap = 1)
    {
        int overlap = 0;
        foreach (var firstElem in firstGroup) {
            if (secondGroup.Contains(firstElem)) {
                overlap++;
                if (overlap >= minOverlap) { return true; }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Reservoir sampling in one pass. While the reservoir fills, each new item goes to a random
    /// slot in [0, u] and that slot's occupant moves to slot u, shuffling the sample. Afterwards
    /// the u-th item (1-based) is kept with probability count/u in a random slot. Example count 2:
    /// the third item stays with chance 2/3, the fourth 2/4. With fewer items than count the array
    /// is trimmed to u.
    /// </summary>
    public static T[] SelectRandom<T>(this IEnumerable<T> collection, IRand rand, int count = 1)
    {
	    if (count <= 0) { return new T[0]; }
        var result = new T[count];
        int u = 0; // number of cards already processed
        foreach (var card in collection) {
            if (u < count) {
                int i = rand.RandInt(u + 1);
                result[u++] = result[i];
                result[i] = card;
            }else{
                u++;
                if (rand.RandInt(u) < count) {
                    int i = rand.RandInt(count);
                    result[i] = card;
                }
            }
        }
        if (u < count) {
            var copy = new T[u];
            Array.Copy(result, copy, u);
            return copy;
        } else {
            return result;
        }
    }

    // Reservoir-like sampling is more efficient when the number sampled is much smaller than the number of probable results.
    public static T[] SelectRandom<T>(this IEnumerable<T> collection, Random random, int count = 1)
    { return collection.SelectRandom<T>((SysIRand)random, count); }

    /// <summary>
    /// Without a generator the game's shared one (Unity's) is used.
    /// </summary>
    public static T[] SelectRandom<T>(this IEnumerable<T> collection, int count)
    { return collection.SelectRandom<T>(UnityIRand.Instance, count); }
    
    /// <summary>
    /// Yields each order-preserving choice of length elements, pairing every element with the
    /// subsequences of those after it. Example [a, b, c], length 2: ab, ac, bc. Length 0 yields one
    /// empty sequence and a negative length none. The collection is re-enumerated at each level, so
    /// it must give the same items every time.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> SubsequencesOfLength<T>(this IEnumerable<T> collection, int length)
    {
        if (length == 0){
            yield return Enumerable.Empty<T>();
        } else {
            int skip = 1;
            foreach (var first in collection) {
                foreach (var rest in collection.Skip(skip).SubsequencesOfLength(length-1)) {
                    yield return first.Yield().Concat(rest);
                }
                skip++;
            }
        }
    }
    
    /// <summary>
    /// Same recursion, but it also yields every shorter choice, the empty one first: [a, b] with
    /// length 2 yields (), a, ab, b.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> SubsequencesUpToLength<T>(this IEnumerable<T> collection, int length)
    {
        if (length >= 0){
            yield return Enumerable.Empty<T>();
        }
        if (length > 0){
            int skip = 1;
            foreach (var first in collection) {
                foreach (var rest in collection.Skip(skip).SubsequencesUpToLength(length-1)) {
                    yield return first.Yield().Concat(rest);
                }
                skip++;
            }
        }
    }
    
    // Not the most efficient algorithm in the easiest conditions, but it puts as few as possible together
    public static IEnumerable<T> RandomPermutationWithoutConsecutiveDuplicates<T> (this IEnumerable<T> items, IRand rand) where T : IEquatable<T>
    {
        // The method runs lazily, so this counting and the ArgumentException below happen on the
        // first MoveNext, not at the call.
        var counts = new Dictionary<T, int>();
        int numLeft = 0;
        int highestCount = 0;
        foreach (var item in items) {
            if (counts.ContainsKey(item)) {
                counts[item]++;
            } else {
                counts[item] = 1;
            }
            highestCount = Math.Max(highestCount, counts[item]);
            numLeft++;
        }
        // A value occurring more than (numLeft + 1) / 2 times cannot be kept apart: with 5 items
        // at most 3 may match, as in a b a c a.
        if (highestCount > (numLeft + 1) / 2) { throw new System.ArgumentException(); }
        T lastPick = default(T);
        bool lastPickIsValid = false;
        while (numLeft > 0) {
            T newPick = default(T);
            int r;
            if (lastPickIsValid) {
                // The weighted draw leaves out the last pick's remaining copies, since that entry
                // is skipped below.
                r = rand.RandInt(numLeft - counts[lastPick]);
            } else {
                r = rand.RandInt(numLeft);
            }
            // Any other value with more than (numLeft - 1) / 2 copies must be taken now, or it
            // could not be spaced out. Example: 5 left with a = 3, b = 1, c = 1 and no last pick
            // gives maxSafe 2, so a is forced.
            int maxSafe = (numLeft - 1) / 2;
            foreach (var entry in counts) {
                if (lastPickIsValid && entry.Key.Equals(lastPick)) { 
                    continue; 
                }
                if (entry.Value > maxSafe) { // if it's that many, then we can kind of ignore the other options for the time being
                    newPick = entry.Key;
                    break;
                }
                // Once r drops below zero the weighted pick is fixed, but a later entry over
                // maxSafe still overrides it through the check above.
                if (r >= 0) {
                    r -= entry.Value;
                    if (r < 0) {
                        newPick = entry.Key;
                    }
                }
            }
            yield return newPick;
            // Counts reach zero but stay in the dictionary, adding no weight to later draws.
            counts[newPick]--;
            lastPick = newPick;
            lastPickIsValid = true;
            numLeft--;
        }
    }
    
}
}
