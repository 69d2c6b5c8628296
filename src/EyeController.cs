/*
 * Shifts an eye transform toward the king player while focused and eases it back to its rest
 * position otherwise. FocusOn and FocusOff set the target, OnEnable clears it, and Update
 * recomputes the offset every frame.
 */
using UnityEngine;

public class EyeController : MonoBehaviour
{
    private Entity _target;

    [SerializeField]
    private Transform _eye;
    [SerializeField]
    private float _lookDistance = 5f;
    [SerializeField]
    private Vector2 _canLookOffset = new Vector2(5, 5);

    private Vector2 _lerpedDir;

    public void FocusOn()
    {
        // Takes the first player with IsKing set; if none is found, the previous target is kept.
        foreach (var playerObject in PlayerManager.Players)
        {
            if (playerObject.Player.IsKing)
            {
                _target = playerObject.Player;
                break;
            }
        }
    }
    public void FocusOff()
    {
        _target = null;
    }
    private void OnEnable()
    {
        _target = null;
    }
    private void Update()
    {
        var eyedir = Vector2.zero;
        if (_target != null)
        {
            eyedir = _target.Center.position - _eye.position;
            // The offset is clamped to _lookDistance, then rescaled per axis to _canLookOffset:
            // with look distance 5 and offset (5,5), a player 10 units to the right gives (5,0),
            // then 5/5*5 = 5.
            eyedir = Vector2.ClampMagnitude(eyedir, _lookDistance);
            eyedir.x = eyedir.x / _lookDistance * _canLookOffset.x;
            eyedir.y = eyedir.y / _lookDistance * _canLookOffset.y;
        }
        // The smoothing factor scales with deltaTime, and the eye eases toward zero when there is
        // no target.
        _lerpedDir = Vector2.Lerp(_lerpedDir, eyedir, Time.deltaTime * 5f);
        _eye.localPosition = new Vector3(_lerpedDir.x, _lerpedDir.y, 0);
    }
    public void PlayKissSound()
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Kiss,
            Position = transform.position,
            Volume = 1,
            IsRandomPitch = false
        });
    }
}
