using UnityEngine;

public class UnderGroundRandomSine : MonoBehaviour
{
    [SerializeField] private Animator _animator;
    [SerializeField] private float _speed;
    private float _previousSpeed;
    private static readonly int SpeedHash = Animator.StringToHash("Speed");

    void Update()
    {
        if (_animator == null)
            return;
        
        // Sends the speed only when it changes; the previous speed starts at 0, so a speed of 0 is never
        // sent.
        if (_speed != _previousSpeed)
        {
            _animator.SetFloat(SpeedHash, _speed);
            _previousSpeed = _speed;
        }
    }
}
