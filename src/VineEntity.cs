/*
 * AttackAsync drives one loop per call: each pass turns the vine toward its player through an RPC,
 * adds a mind-control effect on the server when the player is close enough, then waits one
 * interval. The loop stops when the token given through SetCancellationToken or the destroy token
 * is cancelled, when the vine dies or is deactivated, or when the player is gone or dead.
 * SetCancellationToken has to be called before AttackAsync, since the token is linked only when
 * the loop starts.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using LastingEffects;
using Mirror;
using UnityEngine;

/// <summary>
/// A vine the flower boss raises beside a player. Until it is destroyed (or the boss is gone) it
/// turns toward its player and, every _mindControlInterval seconds, mind-controls the player if
/// within _mindControlRange.
/// </summary>
[RequireComponent(typeof(LivingEntity))]
public class VineEntity : NetworkBehaviour
{
    [SerializeField] private float _mindControlDuration = 1f;
    [SerializeField] private float _mindControlRange = 3f;
    [SerializeField] private float _mindControlInterval = 1f;
    private LivingEntity _entity;
    private MindVineRotateControl _rotateControl;
    /// <summary>
    /// Left at default, this token never cancels, so only destruction, death or the player's end
    /// stops the loop.
    /// </summary>
    private CancellationToken _cancellationToken;

    private void Awake()
    {
        _entity = GetComponent<LivingEntity>();
        // Searches inactive children too.
        _rotateControl = GetComponentInChildren<MindVineRotateControl>(true);
    }

    public void SetCancellationToken(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    public async void AttackAsync(Player player)
    {
        // The linked source is disposed when the method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, destroyCancellationToken);
        var token = linked.Token;
        while (!token.IsCancellationRequested && IsAlive && player != null && !player.IsDead)
        {
            Vector2 toPlayer = player.transform.position - transform.position;
            RpcRotate(toPlayer);
            // Distance is checked in 2D; with the 3 default range, a player 2.5 away is controlled
            // again on each pass.
            if (NetworkServer.active && toPlayer.magnitude <= _mindControlRange)
            {
                player.LastingEffectHolder.Add(new MindControlEffect(_entity, _mindControlDuration));
            }
            // A cancelled wait ends the loop at once instead of running one more pass.
            if (await UniTask.WaitForSeconds(_mindControlInterval, cancellationToken: token).SuppressCancellationThrow())
            {
                return;
            }
        }
    }

    private bool IsAlive => gameObject.activeInHierarchy && !_entity.IsDead;

    [ClientRpc]
    private void RpcRotate(Vector2 direction)
    {
        _rotateControl?.RotateVine(direction);
    }
}
