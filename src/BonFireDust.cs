/*
 * Tints the local player's body sprites toward endValueColor while a Player-tagged collider stays
 * in this trigger, then fades them back to white after it leaves. Start polls every 0.1 seconds
 * until an object named "LocalGamePlayer" exists, then caches the SpriteRenderers of three named
 * children. OnTriggerStay2D advances _timer and tints. OnTriggerExit2D starts ReturnColor, which
 * counts _timer back down. OnTriggerEnter2D stops a running return, so the player can re-enter
 * partway through the fade.
 */
using System.Collections.Generic;
using UnityEngine;

public class BonFireDust : MonoBehaviour
{
    [SerializeField] private AnimationCurve colorChangeCurve;
    [SerializeField] private float colorDuration = 3f;
    [SerializeField] private Color endValueColor = Color.white;

    private List<SpriteRenderer> _playerSkinSpriteRenderers = new List<SpriteRenderer>();

    /// <summary>
    /// Shared progress in seconds: Stay adds to it and ReturnColor subtracts from it, so leaving
    /// and re-entering resumes from the current amount instead of restarting at zero.
    /// </summary>
    private float _timer;

    private Coroutine _returnColorRoutine;

    private System.Collections.IEnumerator Start()
    {
        GameObject localGamePlayer = null;
        while (localGamePlayer == null)
        {
            yield return Yields.WaitForSeconds(0.1f);
            localGamePlayer = GameObject.Find("LocalGamePlayer");
        }
        Debug.Log("Start");
        // 캐싱
        foreach (Transform child in localGamePlayer.transform)
        {
            var childName = child.name;
            // Only these three child names are cached; every other child is skipped.
            if (childName != "Base Player_0" && childName != "Hand_L" && childName != "Hand") continue;

            _playerSkinSpriteRenderers.Add(child.GetComponent<SpriteRenderer>());
        }

        yield break;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Player") || _returnColorRoutine == null) return;
        StopCoroutine(_returnColorRoutine);
        _returnColorRoutine = null;
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        Debug.Log("OnTriggerStay");
        // With colorDuration 3, tinting stops after about 3 seconds of accumulated contact, and
        // later Stay calls change nothing.
        if (_timer > colorDuration) return;
        if (!other.CompareTag("Player")) return;

        _timer += Time.deltaTime;
        foreach (var bodyRenderer in _playerSkinSpriteRenderers)
        {
            // Lerps from the renderer's current color rather than a stored start color, so the
            // tint compounds frame by frame and the curve value sets the fraction moved on each
            // call.
            bodyRenderer.color = Color.Lerp(bodyRenderer.color, endValueColor, colorChangeCurve.Evaluate(_timer / colorDuration));
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        Debug.Log("OnTriggerExit");
        if (!other.CompareTag("Player")) return;

        // Stopping the previous routine keeps a single return routine decrementing _timer.
        if (_returnColorRoutine != null) StopCoroutine(_returnColorRoutine);
        _returnColorRoutine = StartCoroutine(ReturnColor());
    }

    private System.Collections.IEnumerator ReturnColor()
    {
        while (_timer >= 0)
        {
            foreach (var bodyRenderer in _playerSkinSpriteRenderers)
            {
                bodyRenderer.color = Color.Lerp(bodyRenderer.color, Color.white, colorChangeCurve.Evaluate(_timer / colorDuration));
            }

            _timer -= Time.deltaTime;
            yield return null;
        }

        // The loop exits with _timer slightly below zero, so it is reset to 0 and the sprites snap
        // to exact white.
        _timer = 0;
        foreach (var bodyRenderer in _playerSkinSpriteRenderers)
        {
            bodyRenderer.color = Color.white;
        }
    }

    private void OnDestroy()
    {
        StopAllCoroutines();

        if (_playerSkinSpriteRenderers == null) return; 
        foreach (var bodyRenderer in _playerSkinSpriteRenderers)
        {
            bodyRenderer.color = Color.white;
        }
    }
}
