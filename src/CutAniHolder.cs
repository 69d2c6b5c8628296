using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// One short cut-in animation (a merchant, the MVP, ...). Playing it shows the object, runs its
/// animation and hides it again after _duration seconds of real time.
/// </summary>
public class CutAniHolder : MonoBehaviour
{
    private static readonly int PlayHash = Animator.StringToHash("Play");
    [SerializeField] private float _duration = 2f;
    private int _playCount;

    public async UniTask Play()
    {
        int playId = ++_playCount;
        gameObject.SetActive(true);
        var animator = GetComponent<Animator>();
        if (animator != null)
        {
            animator.SetTrigger(PlayHash);
        }
        await UniTask.WaitForSeconds(_duration, true, cancellationToken: destroyCancellationToken);
        // A replay started meanwhile keeps the object shown.
        if (playId == _playCount)
        {
            gameObject.SetActive(false);
        }
    }
}
