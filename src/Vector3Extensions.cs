using UnityEngine;

public static class Vector3Extensions
{
	/// <summary>
	/// Per-component product, e.g. (2,2,1) with (1.5,1.5,1) gives (3,3,1).
	/// </summary>
	public static Vector3 ComponentMultiply(this Vector3 a, Vector3 b)
	{
		return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
	}
}
