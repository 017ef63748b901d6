/*
 * Spins a transform about one local axis at a constant rate, with no target or stop. Update turns
 * the rate into a per-frame angle, and InstantRotateBy adds it to one Euler component of
 * TransformBeingRotated, which subclasses may redirect.
 */
using UnityEngine;

/// <summary>
/// Just keeps rotating at a given speed, no waiting for user or anything
/// </summary>
public class ContinuousRotate : MonoBehaviour
{
	public enum Axis {X, Y, Z};

	public Axis axis = Axis.Z;
	public float degreesPerSec = 360f;

	protected virtual Transform TransformBeingRotated =>
		transform;

	protected virtual void Update()
	{
		// Scaling by frame time keeps the rate frame-independent: 360 at a 0.02 s frame adds 7.2
		// degrees, and a negative rate spins the other way.
		InstantRotateBy(degreesPerSec * Time.deltaTime);
	}

	public virtual void InstantRotateBy(float degrees)
	{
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
