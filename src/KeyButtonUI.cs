/*
 * Shows a key prompt that punches its scale when its key is pressed and retires after a given day.
 * When a day cycle manager exists, each status change hides the prompt once DayCount + 1 exceeds
 * validWave, and Show will not reactivate it past that point. A validWave of zero turns the limit
 * off.
 */
using DG.Tweening;
using UnityEngine;

public class KeyButtonUI : MonoBehaviour
{
    [SerializeField]
    protected KeyCode KyCode;
    [SerializeField] 
    private int validWave;

    public bool IsShow => gameObject.activeSelf;

    private void Awake()
    {
        if (DayCycleManager.IsExist is true)
        {
            DayCycleManager.Instance.OnStatusChanged += OnStatusChanged;
        }
    }

    private void OnStatusChanged(DayCycleType dayCycleType)
    {
        if (validWave is 0)
        {
            return;
        }

        // With validWave 3, DayCount 3 gives 4 > 3, so the prompt hides; DayCount 2 gives 3, so it
        // stays.
        if (DayCycleManager.Instance.DayCount  + 1> validWave)
        {
            Hide();
        }
    }

    protected virtual void KeyDown()
    {
        // Scale is reset and earlier tweens are killed first, so rapid presses always punch from
        // the base scale.
        transform.localScale = Vector3.one;
        transform.DOKill();
        transform.DOPunchScale(Vector3.one * 0.2f, 0.2f, 10, 1f);
    }

    public virtual void Show()
    {
        if (DayCycleManager.IsExist is true && validWave is not 0 && DayCycleManager.Instance.DayCount + 1 > validWave)
        {
            return;
        }
        
        transform.localScale = Vector3.one;
        gameObject.SetActive(true);
    }

    public virtual void Hide()
    {
        transform.localScale = Vector3.one;
        gameObject.SetActive(false);
    }
    
    protected virtual void Update()
    {
        if (Input.GetKeyDown(KyCode))
        {
            KeyDown();
        }
    }
}
