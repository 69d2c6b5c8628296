/*
 * Runs a networked countdown. The server starts it with a duration and a callback, and every
 * client shows the text and counts it down from its own clock. When time runs out or the server
 * stops it, every client hides the timer. The server runs the callback only when the stop came
 * from expiry or explicitly asked for it.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

[SingletonLifeTime(LifeTime.Scene)]
public class TimeAttackUI : NetworkSingleton<TimeAttackUI>
{
    [FormerlySerializedAs("_timeText")] [SerializeField] private TextMeshProUGUI timeText;
    
    private CancellationTokenSource _cancellationTokenSource;
    private event Action OnTimeAttackEnd;
    
    /// <summary>
    /// float.MaxValue whenever no timer runs, so threshold checks read as plenty of time left.
    /// </summary>
    public float RemainingTime { get; private set; } = float.MaxValue;
    
    public bool IsTimerEnded { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        // Linked to destroyCancellationToken so a running countdown also ends when the object is
        // destroyed.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    [ServerCallback]
    public void TimeAttackStart(float time, Action action)
    {
        if (!NetworkServer.active)
            return;
            
        OnTimeAttackEnd = action;
        RpcTimeAttackUIStart(time);
    }
    
    [ClientRpc]
    private void RpcTimeAttackUIStart(float time)
    {
        timeText.gameObject.SetActive(true);
        timeText.text = time.ToString("0");
        
        UpdateTime(time).Forget();

        IsTimerEnded = false;
    }
    
    private async UniTask UpdateTime(float time)
    {
        // A new start cancels any countdown already running, so only the latest one writes the
        // text.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        float startTime = Time.time;

        while (Time.time - startTime < time)
        {
            await UniTask.Yield(_cancellationTokenSource.Token);
            
            // t is the elapsed fraction, so the value falls linearly: with time 60, after 45 s t
            // is 0.75 and 15 s remain.
            var t = (Time.time - startTime) / time;

            var lerpTime = Mathf.Lerp(time, 0, t);
            RemainingTime = lerpTime;
            
            // Under 10 seconds the text turns red and gains two decimals.
            if (lerpTime < 10)
            {
                timeText.text = Mathf.Lerp(time, 0, t).ToString("0.00");
                timeText.color = Color.red;
            }
            else
            {
                timeText.text = Mathf.Lerp(time, 0, t).ToString("0");
                timeText.color = Color.yellow;
            }
        }
        
        // Runs on every client when its loop ends; StopTimeAttack returns at once unless the
        // server is active.
        StopTimeAttack(true);
    }

    public void StopTimeAttack(bool goVine = false)
    {
        if (!NetworkServer.active)
            return;

        ClientStopTimeAttack(goVine);
        RpcStopTimeAttack(goVine);
    }

    [ClientRpc]
    private void RpcStopTimeAttack(bool goVine)
    {
        // The host already ran ClientStopTimeAttack inside StopTimeAttack, so it skips the RPC
        // copy.
        if (NetworkServer.active)
            return;

        ClientStopTimeAttack(goVine);
    }

    private void ClientStopTimeAttack(bool goVine = false)
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        RemainingTime = float.MaxValue;
        IsTimerEnded = true;
        timeText.text = "0.00";
        timeText.gameObject.SetActive(false);
        
        // Only the server holds the callback; clients stop after resetting the display.
        if (!NetworkServer.active)
            return;
        
        if (goVine)
            OnTimeAttackEnd?.Invoke();
        
        // Cleared either way, so a stopped timer cannot fire an old callback later.
        OnTimeAttackEnd = null;
    }
}
