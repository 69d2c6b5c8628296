/*
 * Pulses a pick/drop prompt and swaps its label as the local player's item holder reports events.
 * Awake starts the looping scale tween and waits for the local player. Once that player is
 * initialized, a pickup stops the pulse and shows the drop label, while drop, throw and eat all
 * restart the pulse and show the pickup label.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;

public class PickDropFeedback : MonoBehaviour
{
    [SerializeField] private TMP_Text _text;
    private Tween _tween;

    private void Awake()
    {
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;

        // Scales from 0.95 to 1.2 over 0.5 s, then yoyos back without end, with sine easing.
        _tween = transform.DOScale(new Vector3(1.2f, 1.2f, 1), 0.5f).From(new Vector3(0.95f, 0.95f, 1), true, false)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
        _tween.WithCancellation(destroyCancellationToken);
    }

    /// <summary>
    /// Subscriptions wait for this callback because ItemHolder is reached through
    /// PlayerManager.Local, which exists only after the local player is initialized.
    /// </summary>
    private void OnLocalPlayerInitialized()
    {
        // 픽업 이벤트
        PlayerManager.Local.Player.ItemHolder.OnPickupEvent += OnPickUp;

        // 드랍 이벤트
        PlayerManager.Local.Player.ItemHolder.OnClientDropEvent += OnClientDrop;

        // 던지기 이벤트
        PlayerManager.Local.Player.ItemHolder.OnThrowEvent += OnClientDrop;

        // 먹기 이벤트
        PlayerManager.Local.Player.ItemHolder.OnEatEvent += OnClientDrop;
    }

    private void OnPickUp(object sender, ItemEventArgs e)
    {
        _text.text = "놓기";
        // Rewinding returns the tween to its start and pauses it, and the scale reset then leaves
        // the prompt at normal size while an item is held.
        _tween?.Rewind();
        transform.localScale = Vector3.one;
    }

    private void OnClientDrop(object sender, ItemEventArgs e)
    {
        _text.text = "줍기";

        _tween = transform.DOScale(new Vector3(1.2f, 1.2f, 1), 0.5f).From(new Vector3(0.95f, 0.95f, 1), true, false)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;

        // 픽업 이벤트
        PlayerManager.Local.Player.ItemHolder.OnPickupEvent -= OnPickUp;

        // 드랍 이벤트
        PlayerManager.Local.Player.ItemHolder.OnClientDropEvent -= OnClientDrop;

        // 던지기 이벤트
        PlayerManager.Local.Player.ItemHolder.OnThrowEvent -= OnClientDrop;

        // 먹기 이벤트
        PlayerManager.Local.Player.ItemHolder.OnEatEvent -= OnClientDrop;
    }
}
