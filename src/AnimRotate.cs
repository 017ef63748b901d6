using UnityEngine;

/// <summary>
/// Animation component that changes rotation a little bit each frame up to a max speed
/// Can also add to the rotation directly, which translates to an animated change over the first few frames
/// </summary>
public class AnimRotate : MonoBehaviour
{
	public enum Axis {X, Y, Z};

	public Axis axis = Axis.Z;
	public float speed = 360f; // Degrees per second
	public float snap;

	protected float desiredDelta;

	protected virtual Transform TransformBeingRotated =>
		transform;

	public virtual void RotateBy(float degrees)
	{
		desiredDelta += degrees;
	}

	/// <summary>
	/// Pending RotateBy degrees are spent first; only leftover frame budget goes to snapping.
	/// </summary>
	protected virtual void Update()
	{
		float maxStep = speed * Time.deltaTime;
		if (!Mathf.Approximately(desiredDelta, 0f))
			maxStep -= Mathf.Abs(Step(maxStep));
		// Optional: when we don't have specific rotate commands (leftover from ones we already did), consider snapping to nearest multiple of [snap] as specified in the inspector
		if (Mathf.Approximately(desiredDelta, 0f) && snap > Mathf.Epsilon)
		{
			float current = CurrentRotation;
			// Example: snap 90 and current 100 gives 90, so it rotates back 10 degrees.
			float snapToRot = snap * Mathf.Round(current / snap);
			// Within one frame's budget it jumps straight to the target instead of stepping.
			if (Mathf.Abs(snapToRot - current) < maxStep)
				InstantRotateBy(snapToRot - current);
			else
			{
				desiredDelta = snapToRot - current;
				Step(maxStep);
			}
		}
	}

	protected virtual float Step(float maxDelta)
	{
		// Clamps to the remaining amount so the rotation never overshoots desiredDelta.
		float rot = Mathf.Min(maxDelta, Mathf.Abs(desiredDelta));
		rot *= Mathf.Sign(desiredDelta);
		desiredDelta -= rot;
		InstantRotateBy(rot);
		return rot;
	}

	public virtual void InstantRotateBy(float degrees)
	{
		// Edits the Euler copy and writes it back because localEulerAngles is returned by value.
		Vector3 curRot = TransformBeingRotated.localEulerAngles;
		switch (axis)
		{
			case Axis.X:
				curRot.x += degrees;
				break;
			case Axis.Y:
				curRot.y += degrees;
				break;
			case Axis.Z:
				curRot.z += degrees;
				break;
			default:
				Debug.LogError("Unrecognized axis: " + axis, gameObject);
				break;
		}
		TransformBeingRotated.localEulerAngles = curRot;
	}

	public virtual float CurrentRotation
	{
		get
		{
			switch (axis)
			{
				case Axis.X:
					return TransformBeingRotated.localEulerAngles.x;
				case Axis.Y:
					return TransformBeingRotated.localEulerAngles.y;
				case Axis.Z:
					return TransformBeingRotated.localEulerAngles.z;
				default:
					Debug.LogError("Unrecognized axis: " + axis, gameObject);
					return 0f;
			}
		}
	}
}

/// <summary>
/// Same as base class but actually rotates the only child this object has
/// Intended for use when the base should use the box collider (doesn't update, because the base doesn't rotate)
/// </summary>
public class AnimRotateChild : AnimRotate
{
	protected override Transform TransformBeingRotated
	{
		get
		{
			// Returns the first child only; null when there are no children.
			foreach (Transform t in transform)
				return t;
			return null;
		}
	}
}
