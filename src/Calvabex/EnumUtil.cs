using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex
{

public static class EnumUtil
{
	public static IEnumerable<T> GetValues<T> ()
	{
		// Throws ArgumentException at run time when T is not an enum.
		return (T[])Enum.GetValues (typeof(T));
	}

	public static int CountValues<T> ()
	{
		return GetValues<T> ().Count ();
	}
}

}
