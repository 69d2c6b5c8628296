/*
 * Points an eye's pupil by feeding a smoothed look direction into the animator's X and Y floats.
 * FocusOn sets the Focus flag and targets the first player marked as king, and Update steers
 * toward that target. FocusOff, or re-enabling the object, clears the target so the eye eases back
 * to center.
 */
using UnityEngine;

public class UnderGroundEyeController : MonoBehaviour
{
    private Entity _target;
    [SerializeField] private float _lookDistance = 5.0f;
    [SerializeField] private float _lookLimit = 0.5f;

    [SerializeField] private Animator _animator;
    [SerializeField] private Transform _eyeCenter;

    private static readonly int XHash = Animator.StringToHash("X");
    private static readonly int YHash = Animator.StringToHash("Y");
    private static readonly int FocusHash = Animator.StringToHash("Focus");

    public void FocusOn()
    {
        _animator.SetBool(FocusHash, true);
        foreach (var playerObject in PlayerManager.Players)
        {
            // Only the first king found is used. If no player is king, Focus is still set and the
            // current target is left unchanged.
            if (playerObject.Player.IsKing)
            {
                _target = playerObject.Player;
                return;
            }
        }
    }

    public void FocusOff()
    {
        _animator.SetBool(FocusHash, false);
        _target  = null;
    }
    
    private Vector2 _lerpedDir;
    
    private void OnEnable()
    {
        _target = null;
    }

    private void Update()
    {
        Vector2 dir = Vector2.zero;
        if (_target != null)
        {
            // Assigning to a Vector2 drops the z difference.
            dir = _target.Center.position - _eyeCenter.position;
            // The offset is capped at _lookDistance, then divided by it and scaled by _lookLimit,
            // so each axis stays within plus or minus _lookLimit. For example, (10,0) with
            // distance 5 and limit 0.5 becomes (0.5,0).
            dir = Vector2.ClampMagnitude(dir, _lookDistance);
            
            dir.x /= _lookDistance;
            dir.y /= _lookDistance;
            dir *= _lookLimit;
        }

        // Each frame covers 5 * deltaTime of the remaining gap, about 8% at 60 fps, which gives an
        // eased follow.
        _lerpedDir = Vector2.LerpUnclamped(_lerpedDir, dir, Time.deltaTime * 5);
        _animator.SetFloat(XHash, _lerpedDir.x);
        _animator.SetFloat(YHash, _lerpedDir.y);
    }
    
    public void PlayKissSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Kiss,
            Position = transform.position,
            Volume = 1f,
            IsRandomPitch = false
        });
    }
}
