/*
 * Turns a boss to face a direction; the server decides and every client replays it. SetWatchDir
 * filters the request, applies it on the server and sends an RPC that non-host clients apply.
 * ClientSetWatchDir stores a start and target angle, then either snaps or tweens a 0-to-1
 * progress. SetDir turns that progress into a rotation: Flip picks the facing side from it, and
 * the rest becomes a small tilt of renderRoot. While isLocked is set, nothing here changes.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossWatch : NetworkBehaviour, IWatching, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] protected Transform renderRoot;
    [SerializeField] private bool isLocked = false;
    /// <summary>
    /// The angle is unbounded and can drift past ±180, because each new target is set relative to
    /// it.
    /// </summary>
    [SerializeField] protected float curRotate; //Í∞ÅÎèÑÎ°ú ÏÇ¨Ïö© 

    protected float startRotation;
    protected float targetRotate;
    protected float progress = 0;

    [HideInInspector]
    public BossBase BossBase;

    public Vector2 WatchDir => _watchDir;
    public bool IsInvert => isInvert;

    public virtual bool IsWatchingLeft
    {
        get => isWatchingLeft;
        set => isWatchingLeft = value;
    }
    public bool IsLockedDirection { get; set; }
    public int LockCounter { get; set; }
    protected CancellationTokenSource WatchCancellationTokenSource;

    protected Vector2 _watchDir = Vector2.zero;
    protected bool isWatchingLeft = true;
    [SerializeField] protected bool isInvert = true;
    /// <summary>
    /// This is the renderRoot tilt for a direction 90 degrees off the facing side. At zero the boss
    /// only flips.
    /// </summary>
    [SerializeField] protected float _maxWatchRotate = 30f;

    private ScaleController _scaleController;
    public ScaleController ScaleController =>
        _scaleController ??
        (_scaleController = GetComponent<ScaleController>());

    private void Awake()
    {
        _scaleController = GetComponent<ScaleController>();
        BossBase = GetComponent<BossBase>();
    }

    public void SetWatchDir(Vector2 dir, float time = 0, Ease ease = Ease.Linear)
    {
        if (float.IsNaN(dir.x) || float.IsNaN(dir.y))
        {
            return;
        }

        if (_watchDir == dir)
        {
            return;
        }

        // With no tilt allowed, a direction on the same horizontal side changes nothing visible,
        // so it is dropped. The _watchDir.x check still lets the first direction through after a
        // reset.
        if (_maxWatchRotate == 0f && _watchDir.x > 0 == dir.x > 0 && _watchDir.x != 0f)
        {
            return;
        }

        // Calls made off the server are ignored silently. The server applies the change itself and
        // then broadcasts it.
        if (!isServer)
        {
            return;
        }

        ClientSetWatchDir(dir, time, (int)ease);
        RpcSetWatchDir(dir, time, (int)ease);
    }


    public void SetWatchDir(Vector2 dir)
    {
        if (float.IsNaN(dir.x) || float.IsNaN(dir.y))
        {
            return;
        }

        if (_watchDir == dir)
        {
            return;
        }

        if (_maxWatchRotate == 0f && _watchDir.x > 0 == dir.x > 0 && _watchDir.x != 0f)
        {
            return;
        }

        if (!isServer)
        {
            return;
        }

        ClientSetWatchDir(dir, 0, (int)Ease.Linear);
        RpcSetWatchDir(dir, 0, (int)Ease.Linear);
    }

    [ClientRpc]
    private void RpcSetWatchDir(Vector2 dir, float time, int ease)
    {
        // On a host the server already applied this in SetWatchDir, so it is not run twice.
        if (isServer)
        {
            return;
        }

        ClientSetWatchDir(dir, time, ease);
    }

    public virtual void ClientSetWatchDir(Vector2 dir, float time, int ease)
    {
        if (isLocked)
        {
            return;
        }

        // Cancelling the previous token ties off the running turn, so two tweens never write
        // progress together. The new token is also linked to destruction.
        WatchCancellationTokenSource?.Cancel();
        WatchCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);


        _watchDir = dir;
        var targetAngle = Mathf.Atan2(_watchDir.y, _watchDir.x) * Mathf.Rad2Deg;
        // Adding the shortest signed difference makes the turn go the short way. Example:
        // curRotate 170 and dir (-1, -0.1) give targetAngle about -174.3 and a difference of 15.7,
        // so targetRotate is 185.7.
        targetRotate = curRotate + Mathf.DeltaAngle(curRotate, targetAngle);
        startRotation = curRotate;

        progress = 0;


        if (time == 0)
        {
            SetDir(1f);
        }
        else
        {
            DOTween.To(() => progress, x => progress = x, 1, time)
                .SetEase((Ease)ease)
                .OnUpdate(() => { SetDir(progress); })
                .WithCancellation(WatchCancellationTokenSource.Token);
        }
    }

    protected virtual void SetDir(float time)
    {
        if (isLocked)
        {
            return;
        }

        var newRotate = Mathf.Lerp(startRotation, targetRotate, time);
        curRotate = newRotate;

        Debug.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, newRotate) * Vector3.left,
            Color.yellow);
        Debug.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, startRotation) * Vector3.left,
            Color.red);
        Debug.DrawLine(transform.position, transform.position + Quaternion.Euler(0, 0, targetRotate) * Vector3.left,
            Color.blue);

        Flip();

        // The tilt is measured against the facing side. Example with _maxWatchRotate 30: curRotate
        // 150 faces left, 150 - 180 = -30, and that scales to -10 degrees.
        if (isWatchingLeft)
        {
            newRotate -= 180f;
        }

        newRotate = Mathf.DeltaAngle(0, newRotate);

        newRotate = newRotate * _maxWatchRotate / 90f;

        if (renderRoot != null)
        {
            renderRoot.localRotation = Quaternion.Euler(0, 0, newRotate);
        }
    }

    protected virtual void Flip()
    {
        if (isLocked)
        {
            return;
        }

        // After wrapping, anything more than 90 degrees from the right counts as facing left.
        // isInvert reverses which side gives a flipped scale.
        isWatchingLeft = Mathf.Abs(Mathf.DeltaAngle(0f, curRotate)) > 90f;
        ScaleController.IsFlipped = isWatchingLeft ^ isInvert;
    }

    public virtual void ResetWatch()
    {
        if (isLocked)
        {
            return;
        }

        WatchCancellationTokenSource?.Cancel();
        WatchCancellationTokenSource = null;
        _watchDir = Vector2.zero;
        curRotate = 0;


        if (renderRoot != null)
        {
            renderRoot.localRotation = Quaternion.identity;
        }

        isWatchingLeft = false;
        ScaleController.IsFlipped = false;

        // Atan2 of a zero vector is 0, so this settles on a rightward, untilted facing. It runs
        // only on this instance and sends no RPC.
        ClientSetWatchDir(Vector2.zero, 0, (int)Ease.Linear);
    }

    public void OnSpawned()
    {
        ResetWatch();
    }

    public void OnDespawned()
    {
    }
}
