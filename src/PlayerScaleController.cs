/*
 * Adds a per-player size multiplier on top of the shared scale logic. Any client can set it; the
 * server passes it to every client, which then reapplies the scale.
 */
using Mirror;
using UnityEngine;

public class PlayerScaleController : ScaleController
{
    private float _initPlayerScale;

    public float PlayerScale => _playerScale * _calculatedScale.magnitude;
    /// <summary>
    /// Returns 1 until the initial scale is captured at stat initialisation.
    /// </summary>
    public float PlayerScaleRatio => _initPlayerScale == 0 ? 1 : PlayerScale / _initPlayerScale;
    private      float        _playerScale = 1f;

    protected override void Awake()
    {
        base.Awake();
        if (TryGetComponent<Player>(out var player))
        {
            player.OnInitStatEvent += () =>
            {
                _initPlayerScale = PlayerScale;
            };
        }
    }

    #region Scaling
    [Command(requiresAuthority = false)]
    public void CmdSetPlayerScale(float scale)
    {
        RpcSetPlayerScale(scale);
    }

    [ClientRpc]
    public void RpcSetPlayerScale(float scale)
    {
        _playerScale = scale;
        ApplyScale();
    }

    protected override void ChangeScale()
    {
        var scaleVector = Vector3.Scale(_calculatedScale, _calculatedScaleTween) * _playerScale;
        // Base (1,1,1), tween (1.2,1.2,1) and player scale 2 give (2.4,2.4,1). The clamp comes
        // before the flip, so a flipped result is (-2.4,2.4,1).
        scaleVector = new Vector3(Mathf.Clamp(scaleVector.x, 0.001f, 1000f), Mathf.Clamp(scaleVector.y, 0.001f, 1000f), 1f);
        
        if(IsFlipped)    scaleVector.x *= -1;

        scaleTransform.localScale = scaleVector;
        Scale = scaleVector;

        OnScaleChanged?.Invoke(scaleVector);

        if (_itemHolder)
        {
            // Keeps the held item at unit scale.
            if(_itemHolder.HoldingItem)    ItemHolder.SetItemScaleOne(_itemHolder.HoldingItem);
        }
    }
    #endregion
}
