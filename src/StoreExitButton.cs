/*
 * Gives an exit button scale feedback for pointer events through its EventTrigger: it grows on
 * hover, shrinks while pressed, and returns to normal size on exit or release. One tweener is
 * created in Awake and is reused by every handler, which changes its end value and restarts it.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


[RequireComponent(typeof(EventTrigger))]
public class StoreExitButton : MonoBehaviour
{
    private EventTrigger _eventTrigger;
    
    private RectTransform _rectTransform;
    [SerializeField] private float animDuration = 0.25f;
    [SerializeField] private Vector3 enterScale = new Vector3(1.1f, 1.1f, 1);
    [SerializeField] private Vector3 downScale = new Vector3(0.9f, 0.9f, 1);
    private Tweener _scaleTweener;
    

    private void Awake()
    {
        _eventTrigger = GetComponent<EventTrigger>();
        _rectTransform = transform as RectTransform;
        // The first tween targets the current scale only to create the tweener; SetAutoKill(false)
        // keeps it alive after it completes so it can be restarted.
        _scaleTweener = _rectTransform.DOScale(_rectTransform.localScale, animDuration).SetAutoKill(false);
    }

    private void Start()
    {
        _eventTrigger.BindAction(EventTriggerType.PointerEnter, OnMouseEnter);
        _eventTrigger.BindAction(EventTriggerType.PointerExit, OnMouseExit);
        _eventTrigger.BindAction(EventTriggerType.PointerDown, OnMouseDown);
        _eventTrigger.BindAction(EventTriggerType.PointerUp, OnMouseUp);
    }

    private void OnMouseDown(BaseEventData _)
    {
        // Passing true moves the start value to the current scale, so each change animates from
        // wherever the previous one stopped.
        _scaleTweener.ChangeEndValue(downScale, true).Restart();
    }

    private void OnMouseEnter(BaseEventData _)
    {
        _scaleTweener.ChangeEndValue(enterScale, true).Restart();
    }
    private void OnMouseExit(BaseEventData _)
    {
        _scaleTweener.ChangeEndValue(Vector3.one, true).Restart();
    }
    
    private void OnMouseUp(BaseEventData _)
    {
        // Release returns to normal size even while the pointer is still over the button.
        _scaleTweener.ChangeEndValue(Vector3.one, true).Restart();
    }
}
