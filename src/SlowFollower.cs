/*
 * Eases this object toward its parent's position every frame, in edit mode too. Each frame it
 * covers a followSpeed × deltaTime fraction of the remaining gap, e.g. about 8% at speed 5 and 60
 * fps.
 */
using UnityEngine;

// 계산을 덜하도록 LateUpdate대신 Update사용
[ExecuteAlways]
public class SlowFollower : MonoBehaviour
{
    [SerializeField] private float followSpeed = 5;
    private Vector3 _currentPosition;

    private void OnEnable()
    {
        _currentPosition = transform.position;
    }

    private void Update()
    {
        transform.position = Vector3.Lerp(_currentPosition, transform.parent.position, followSpeed * Time.deltaTime);
        // The world position is stored so that the parent's movement does not drag this object
        // along instantly.
        _currentPosition = transform.position;
    }
}
