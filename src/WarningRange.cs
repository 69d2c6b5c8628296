using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// A pooled warning drawn on the ground before an attack lands, one prefab per WarningType. A
/// circle has radius Range squashed vertically by YRatio; a square is Range wide and YRatio high,
/// turned along StartPosition to EndPosition and centred on the warning. It fills over Duration,
/// then ends itself (or when its owner dies) and returns to the pool.
/// </summary>
public class WarningRange : MonoBehaviour
{
    private static readonly int Progress = Shader.PropertyToID("_Progress");

    [SerializeField] private WarningType warningType;
    [SerializeField] private SpriteRenderer fillRenderer;
    [SerializeField] private SpriteRenderer borderRenderer;

    public WarningRangeData WarningRangeData;
    public NetworkUuid Uuid { get; set; }
    public WarningType WarningType => warningType;

    private float _startTime;
    private bool _isActive;
    private LivingEntity _owner;

    private bool IsSquare => WarningRangeData.WarningType.ToString().StartsWith("Square");

    public void InitOwner(LivingEntity owner)
    {
        _owner = owner;
        owner.OnLivingEntityDead += OnOwnerDead;
    }

    private void OnOwnerDead(LivingEntity owner) => EndWarning();

    public void StartWarning()
    {
        var data = WarningRangeData;
        transform.position = data.EndPosition;
        if (IsSquare)
        {
            var direction = data.EndPosition - data.StartPosition;
            var angle = direction == Vector2.zero ? 0f : Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0, 0, angle);
            transform.localScale = new Vector3(data.Range, data.YRatio, 1f);
        }
        else
        {
            transform.rotation = Quaternion.identity;
            transform.localScale = new Vector3(data.Range * 2f, data.Range * 2f * data.YRatio, 1f);
        }

        if (data.IsFlip) transform.localScale = Vector3.Scale(transform.localScale, new Vector3(-1, 1, 1));
        if (fillRenderer && data.AlphaRatio > 0)
        {
            var color = fillRenderer.color;
            color.a *= data.AlphaRatio;
            fillRenderer.color = color;
        }
        if (borderRenderer) borderRenderer.enabled = data.ShowBorder;

        _startTime = Time.time;
        _isActive = true;
        gameObject.SetActive(true);
        EndAfterDurationAsync().Forget();
    }

    private async UniTaskVoid EndAfterDurationAsync()
    {
        var startTime = _startTime;
        if (await UniTask.WaitUntil(() => !_isActive || GetProgressRatio() >= 1f, cancellationToken: destroyCancellationToken)
                .SuppressCancellationThrow()) return;
        if (_isActive && startTime == _startTime) EndWarning();
    }

    private void Update()
    {
        if (_isActive && fillRenderer) fillRenderer.material.SetFloat(Progress, GetProgressRatio());
    }

    /// <summary>How far the warning has filled, 0 at its start and 1 when the attack lands.</summary>
    public float GetProgressRatio() =>
        WarningRangeData.Duration <= 0 ? 1f : Mathf.Clamp01((Time.time - _startTime) / WarningRangeData.Duration);

    public bool IsPositionInRange(Vector2 position)
    {
        var local = position - (Vector2)transform.position;
        var data = WarningRangeData;
        if (IsSquare)
        {
            local = Quaternion.Euler(0, 0, -transform.eulerAngles.z) * local;
            return Mathf.Abs(local.x) <= data.Range / 2f && Mathf.Abs(local.y) <= data.YRatio / 2f;
        }

        var yRatio = data.YRatio > 0 ? data.YRatio : 1f;
        return new Vector2(local.x, local.y / yRatio).sqrMagnitude <= data.Range * data.Range;
    }

    public void EndWarning()
    {
        if (!_isActive) return;
        _isActive = false;
        if (_owner) _owner.OnLivingEntityDead -= OnOwnerDead;
        _owner = null;
        if (WarningRangeManager.IsExist) WarningRangeManager.Instance.RemoveWarningRange(this);
        PoolManager.Release(gameObject);
    }
}
