/*
 * Shows a speech-bubble text, passes its measured width and a duration to the animator, and
 * returns the object to the pool once that duration has passed.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class NPCText : MonoBehaviour
{
  private static readonly int Length = Animator.StringToHash("Length");
  private static readonly int Blend = Animator.StringToHash("Blend");
  private Animator _animator;

  private string _text;
  private TextMeshPro _textMeshPro;

  private void Awake()
  {
    _animator = GetComponent<Animator>();
    _textMeshPro = GetComponentInChildren<TextMeshPro>();
  }

  public void SetText(string text)
  {
    _text = text;
    _textMeshPro.text = _text;
    _animator.SetFloat(Blend, _textMeshPro.preferredWidth);
    // The duration scales with character count: a 10-character string gives 10 × 0.2 = 2 seconds.
    var length = _text.Length * 0.2f;
    _animator.SetFloat(Length, length);
    StartCoroutine(Disable(length));
  }

  public void SetText(string text, float length)
  {
    _text = text;
    _textMeshPro.text = _text;
    _animator.SetFloat(Blend, _textMeshPro.preferredWidth);
    // Unlike the other overload, the animator gets the reciprocal here, so a 2-second duration
    // sets Length to 0.5.
    _animator.SetFloat(Length, 1f / length);
    StartCoroutine(Disable(length));
  }

  private IEnumerator Disable(float length)
  {
    yield return Yields.WaitForSeconds(length);
    PoolManager.Release(gameObject);
  }
}
