/*
 * Slides a decorative NPC in from three units to the left of its start position while fading its
 * sprites in, and reverses this to hide it. Awake records the start position, so both tweens work
 * relative to where the object sat when it woke. The hide coroutine deactivates the object and
 * clears the shown flag only after the tween duration has passed.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

public class NPCEnvironment : MonoBehaviour
{
  [SerializeField] private SpriteRenderer[] npcSprites;
  [SerializeField] private float moveDuration = 1f;

  private Vector3 _initPosition;

  protected bool _isShowed;

  protected virtual void Awake()
  {
    _initPosition = transform.position;
  }

  protected virtual void ShowNpc()
  {
    _isShowed = true;
    // The object is activated before the coroutine starts, because Unity cannot start a coroutine
    // on an inactive object.
    gameObject.SetActive(true);
    StartCoroutine(npc_show());
  }

  private IEnumerator npc_show()
  {
    System.Array.ForEach(npcSprites, x => { x.DOFade(1f, moveDuration); });
    transform.DOMove(_initPosition, moveDuration)
             .SetEase(Ease.OutBack)
             .From(_initPosition + Vector3.left * 3f);

    yield return Yields.WaitForSeconds(moveDuration);
  }

  protected virtual void HideNpc()
  {
    StartCoroutine(npc_hide());
  }


  private IEnumerator npc_hide()
  {
    System.Array.ForEach(npcSprites, x => { x.DOFade(0, moveDuration); });
    transform.DOMove(_initPosition + Vector3.left * 3f, moveDuration)
             .SetEase(Ease.InBack)
             .From(_initPosition);

    yield return Yields.WaitForSeconds(moveDuration);
    gameObject.SetActive(false);
    _isShowed = false;
  }
}
