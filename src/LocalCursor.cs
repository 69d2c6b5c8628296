/*
 * Draws a cursor as a UI image that follows the mouse under keyboard and mouse input, or the
 * selected UI element under gamepad input. It shows the pressed image while the UI click is held.
 * CursorManager turns this object on and off, and the cursor does nothing while inactive.
 */
using ObservableCollections;

using R3;


using UnityEngine;

using UnityEngine.EventSystems;

using UnityEngine.InputSystem;

using UnityEngine.UI;



public class LocalCursor : MonoBehaviour
{
    [SerializeField] private Image defaultCursor, downCursor;

    private void Awake()
    {
        // If CursorManager already exists when this wakes, the object starts hidden and waits for
        // CursorManager to enable it.
        if (CursorManager.Instance != null)
        {
            gameObject.SetActive(false);
            return;
        }
    }
    void OnEnable()
    {
        // 초기 상태: Default만 보이고 Down은 숨김 (이미지 강제 초기화)
        defaultCursor.gameObject.SetActive(true);
        downCursor.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!gameObject.activeSelf) return;
        if (Controls.Instance.UI.Click.WasPressedThisFrame())
        {
            defaultCursor.gameObject.SetActive(false);
            downCursor.gameObject.SetActive(true);
        }

        if (Controls.Instance.UI.Click.WasReleasedThisFrame())
        {
            defaultCursor.gameObject.SetActive(true);
            downCursor.gameObject.SetActive(false);
        }

        UpdatePosition();
    }

    /// <summary>
    /// 커서 활성/비활성 상태를 확인하여
    /// 커서 위치를 마우스 위치 혹은 게임패드 윈도우 위치로 업데이트
    /// </summary>
    private void UpdatePosition()
    {
        if (InputManager.InputType.Value == InputType.KeyboardAndMouse)
        {
            var mousePos = InputSystem.GetDevice<Mouse>().position.ReadValue();

            // A zero mouse position is skipped, so the cursor stays where it was.
            if (mousePos != Vector2.zero)
                transform.position = mousePos;
        }
        else if (InputManager.InputType.Value ==  InputType.Gamepad)
        {
            GameObject currentSelectedObject = EventSystem.current.currentSelectedGameObject;

            // With nothing selected, the cursor keeps its last position.
            if (currentSelectedObject != null)
            {
                if (currentSelectedObject.transform is RectTransform rectTransform)
                {
                    // The viewport round trip through UICam maps the selected element's position
                    // back into world space for the cursor.
                    Vector3 objectScreenPos = Define.UICam.WorldToViewportPoint(rectTransform.position);

                    Vector3 screenSpacePos = Define.UICam.ViewportToWorldPoint(objectScreenPos);

                    screenSpacePos.z = 1f;
                    transform.position = screenSpacePos;
                }
                else
                {
                    Vector3 worldPos = currentSelectedObject.transform.position;
                    worldPos.z = 1f;
                    transform.position = worldPos;
                }
                
            }
        }
        
        // Depth is forced to 1 after every branch, whatever the input type.
        var forwardPos = transform.position;
        forwardPos.z = 1;
        transform.position = forwardPos;
    }

    /// <summary>
    /// Same image swap as a click, for callers outside Update.
    /// </summary>
    public void ShowDefaultCursor()
    {
        defaultCursor.gameObject.SetActive(true);
        downCursor.gameObject.SetActive(false);
    }

    public void ShowDownCursor()
    {
        defaultCursor.gameObject.SetActive(false);
        downCursor.gameObject.SetActive(true);
    }
}
