/*
 * Turns a Direction around the cycle of enum values by integer arithmetic modulo directionCount,
 * the number of Direction values.
 */
namespace Calvabex.GemRush
{
	/// <summary>
	/// A set of extension methods for the Direction enum.
	/// </summary>
	public static class Directions
	{
		public readonly static int directionCount = EnumUtil.CountValues<Direction>();

		public static Direction Invert(this Direction d)
		{
			return (Direction)(((int)d + directionCount / 2) % directionCount);
		}

		public static Direction RotateBy(this Direction d, int rotation)
		{
			int temp = ((int)d) + rotation;
			if (temp < 0)
				temp += (directionCount * (1 - temp));
			return (Direction)(temp % directionCount);
		}

		public static Direction Reverse(this Direction d)
		{
			return RotateBy(d, 2);
		}
	}
}
