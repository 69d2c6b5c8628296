/*
 * Each frame, in edit mode as well as play mode, places this object a set distance from the
 * forward transform toward the backward one, with the vertical part squashed by the floor angle.
 * If the watch has a current pivot, the point swings around that pivot by the watch's extra angle.
 * The point is then projected into the parent's plane, and the z rotation follows the direction
 * angle.
 */
using UnityEngine;

[ExecuteAlways]
public class RafflesiaGroundEffectController : MonoBehaviour
{
	[SerializeField] private Transform _forwardTransform;
	[SerializeField] private Transform _backwardTransform;

	[SerializeField] private float _angleOffset;
	[SerializeField] private float _distanceOffset;

	[SerializeField] private float _floorAngle = 45f; // 조정할 수 있는 변수
	[SerializeField] private RafflesiaWatch _rafflesiaWatch;

	/// <summary>
	/// The factor is the cosine of the floor angle: 45 gives about 0.707 and 60 gives 0.5, so a
	/// unit direction (0,1) becomes (0,0.5).
	/// </summary>
	private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

	private void Update()
	{
		if (_forwardTransform == null || _backwardTransform == null) return;

		Vector3 backPos = _backwardTransform.position;
		backPos.z = 0f;
		Vector3 forwardPos = _forwardTransform.position;
		forwardPos.z = 0f;
		Vector3 dir3D = backPos - forwardPos;
		float angle = Mathf.Atan2(dir3D.y, dir3D.x) * Mathf.Rad2Deg;

		Vector3 corrected = dir3D.normalized;
		corrected.y *= YRatio; // 원하는 기울기 보정

		Vector3 targetPos = _forwardTransform.position + corrected * _distanceOffset;

		if (_rafflesiaWatch != null)
		{
			var pivotOrNull = _rafflesiaWatch?.CurrentPivot;
			float plusAngle = _rafflesiaWatch?.PlusAngle ?? 0f;
			if (pivotOrNull != null)
			{
				Vector3 dir = pivotOrNull.position - targetPos;
				// Z축 고정 회전(2D)
				dir = Quaternion.Euler(0f, 0f, plusAngle) * dir;
				targetPos = pivotOrNull.position - dir;
				angle += plusAngle;
			}
		}

		AlignChildToTarget2D(transform, targetPos);

		transform.localRotation = Quaternion.Euler(0f, 0f, -angle + _angleOffset);
	}

	public static void AlignChildToTarget2D(Transform child, Vector3 targetPos)
	{
		Transform parent = child.parent;
		if (parent == null) return;
		Vector3 forward = parent.forward;

		// When the parent's forward lies in the XY plane, no z shift reaches that plane, so the
		// child is left where it is.
		if (Mathf.Abs(forward.z) > 0.0001f)
		{
			// t is how far along world z the target must move to lie on the plane through the
			// parent with normal parent.forward. Subtracting it makes the dot product zero.
			float t = Vector3.Dot(targetPos - parent.position, forward) / forward.z;
			Vector3 adjustedTarget = targetPos - new Vector3(0, 0, t);

			Vector3 localTarget = parent.InverseTransformPoint(adjustedTarget);
			localTarget.z = 0;
			child.localPosition = localTarget;
		}
	}
}
