using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvabex {

[Serializable]
public class AchSerializer
{
	public char progressSeparator = ':';
	public char achSeparator = '\n';
	

	public AchSerializer(char progressSeparator = ':', char achSeparator = '\n')
	{
		this.progressSeparator = progressSeparator;
		this.achSeparator = achSeparator;
	}

	/*	STRINGS */
	
	public virtual string SerializeAch (IAchievement ach)
	{
		// The code may itself contain the separator, since DeserializeAch splits on the last one.
		return ach.Code + progressSeparator + ach.Progress;
	}
	
	public virtual string SerializeAch (KeyValuePair<string, int> data)
	{
		return data.Key + progressSeparator + data.Value;
	}
	
	public virtual KeyValuePair<string, int> DeserializeAch(string serializedAch)
	{
		int  i = serializedAch.LastIndexOf(progressSeparator);
		if (i < 0)
		{
			throw new System.FormatException(string.Format ("No progress separator ({0}) found in: {1}",
				progressSeparator, serializedAch));
		}
		
		string code = serializedAch.Substring(0,i).Trim();
		// Throws a FormatException when the progress part is not an integer.
		int progress = int.Parse(serializedAch.Substring(i+1).Trim());
		return new KeyValuePair<string, int> (code, progress);
	}
	
	public virtual string SerializeAll (IEnumerable<IAchievement> achs, bool includeDerivatives = false)
	{
		var b = new StringBuilder ();
		bool first = true;
		foreach (var ach in achs) {
			// Derivative achievements are left out by default, because their progress comes from
			// their sub-achievements.
			if (!includeDerivatives && ach is IDerivativeAchievement) {
				continue;
			}
			if (first) {
				first = false;
			} else {
				b.Append (achSeparator);
			}
			b.Append (SerializeAch(ach));
		}
		return b.ToString ();
	}
	
	public virtual string SerializePairs (IEnumerable<KeyValuePair<string, int>> data)
	{
		var b = new StringBuilder ();
		bool first = true;
		foreach (var ach in data) {
			if (first) {
				first = false;
			} else {
				b.Append (achSeparator);
			}
			b.Append (SerializeAch(ach));
		}
		return b.ToString ();
	}
	
	public virtual IDictionary<string, int> DeserializeAll (string serialization)
	{
		// Blank lines are dropped, so a trailing separator or an empty string gives an empty
		// dictionary.
		var serializedLines = serialization.Split(new char[] { achSeparator },
			StringSplitOptions.RemoveEmptyEntries);
		return DeserializeLines (serializedLines);
	}
	
	public virtual IDictionary<string, int> DeserializeLines (string [] lines)
	{
		IDictionary<string, int> data = new Dictionary<string, int>();
		foreach (var serializedAch in lines) {
			var achData = DeserializeAch(serializedAch);
			// A duplicate code throws an ArgumentException through Dictionary.Add.
			data.Add(achData);
		}
		return data;
	}
}

public interface AchChecker
{
	// The progress level can be control outside (e.g. from steam), or not at all ever
	bool IsUsingProgress ();

	// Checks if the achievement is completed with the informed progress.  Usually progress == ach.Progress.
	bool IsAccomplished (int progress);
}

public interface AchUnlockStrategy
{
	// The progress level can be control outside (e.g. from steam), or not at all ever
	bool IsUsingProgress ();
	
	// Checks if the achievement is completed with the informed progress.  Usually progress == ach.Progress.
	bool IsAccomplished (int progress);
}

public interface IMutableAchievement : IAchievement
{
	new int Progress { get; set; }
}

public interface IDerivativeAchievement : IAchievement
{
	// Returns the codes of the achievements this one is derived from.
	IEnumerable<string> SubCodes { get; }
}

public static class IDerivativeAchievementExtensions
{
	
	/// <summary> Returns true if the achievement is dependent on the specified one. </summary>
	public static bool DependsOn (this IDerivativeAchievement ach, string code)
	{
		return ach.SubCodes.Contains (code);
	}
	
	/// <summary> Returns true if the achievement is dependent on the specified one. </summary>
	public static bool DependsOn (this IDerivativeAchievement ach, IAchievement other)
	{
		return ach.DependsOn (other.Code);
	}
	
}

public static class IAchievementExtensions
{
	/// <summary> Resets the achievement's progress to zero. </summary>
	public static void Reset (this IAchievement ach)
	{ ach.LoadProgress (0, false); }
	
	/// <summary>
	/// Yields the base achievement first, then its tiers in list order.
	/// </summary>
	public static IEnumerable<IAchievement> AllTiers (this IAchievement ach)
	{
		yield return ach;
		if (ach.Tiers != null) {
			foreach (var t in ach.Tiers) {
				yield return t;
			}
		}
	}
	
	public static IAchievement HighestTier (this IAchievement ach)
	{
		if (ach.Tiers != null && ach.Tiers.Count > 0) {
			return ach.Tiers [ach.Tiers.Count - 1];
		}
		return ach;
	}
	
	/// <summary>
	/// Returns null when every tier, the base included, is complete.
	/// </summary>
	public static IAchievement FirstIncompleteTier (this IAchievement ach)
	{
		foreach (var tier in ach.AllTiers()) {
			if (!tier.Complete) { return tier; }
		}
		return null;
	}
	
	public static int NumCompleteTiers (this IAchievement ach)
	{
		int result = 0;
		foreach (var tier in ach.AllTiers()) {
			if (tier.Complete) { result++; }
		}
		return result;
	}
	
}

public interface IAchievement
{

	// The code identifying the achievement.
	string Code { get; }

	// The most progress this achievement can hold
	int MaxProgress { get; }

	// True if the achievement direct control the progress level.
	bool UseProgress { get; }

	// Checks if the achievement is completed with the informed progress.  Usually progress == ach.Progress.
	bool Check (int progress);

	/*  PROGRESS  */

	// The current progress level.
	int Progress { get; }

	// Tracking of this achievement is complete.
	bool Complete { get; }
	
	// Alternate tiers of this achievement, if any.
	List<IAchievement> Tiers { get; }
	// The progress at which it completes, raising OnCompleted.
	int RequiredProgress { get; }
	event Action<IAchievement> OnCompleted;

	/*  PROGRESS  */
	
	// Updates the last backed-up progress.
	void LoadProgress (int progress, bool takeHigher);
	void NoteProgress (int amount);
	void CheckCompleteness ();
	// Returns the problems found with the codes it refers to, or an empty string.
	string CheckReferences ();
}
}
