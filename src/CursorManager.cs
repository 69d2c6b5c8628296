/*
 * Switches the mouse cursor between a UI-drawn local cursor, used for the Default type, and
 * hardware cursor textures from an addressable CursorDataList indexed by CursorType.
 * IsCursorVisible, SetCursorInternal and Update share _currentCursorType and the visibility flag,
 * so a path that shows one cursor hides the other. On each scene load the cursor resets to a
 * per-scene default. For texture-backed types, clicks swap between plain and colorized textures. A
 * pooled charge bar can be attached on request.
 */
using CyvaVan.Util;

using UnityEngine;

using UnityEngine.AddressableAssets;

using UnityEngine.Events;

using UnityEngine.SceneManagement;

using UnityEngine.Serialization;

/// <summary>
/// 마우스 커서 활성/비활성 및
/// 고유 커서 텍스처 관리
/// </summary>
[SingletonLifeTime(LifeTime.Application)]
public class CursorManager : MonoSingleton<CursorManager>
{
    /// <summary>
    /// Kept under its former serialized name so existing scene data still binds; in Awake its
    /// LocalCursor component stands in when localCursor is not assigned.
    /// </summary>
    [FormerlySerializedAs("_cursorRectTransform")][SerializeField] private RectTransform cursorRectTransform;

    [FormerlySerializedAs("_localCursor")][SerializeField] private LocalCursor localCursor;

    public ChargeBar ChargeBar { get; private set; }

    /// <summary>
    /// Addressable key "ChargeBar"; its Value is the prefab that ChargeBarOn takes from
    /// PoolManager.
    /// </summary>
    private readonly LazyAddressable<GameObject> _cursorChargeBarPrefab = new("ChargeBar");

    private CursorDataList _cursorDataList;
    
    public bool IsCursorVisible
    {
        get => _isCursorVisible;
        // Only chooses which cursor is visible; the hardware texture stays as last set. With a
        // local cursor and the Default type, the local cursor follows value and the hardware
        // cursor stays hidden; otherwise the local cursor is off and the hardware cursor shows
        // only if value is true and the type is not None.
        set
        {
            _isCursorVisible = value;
            if(localCursor)
            localCursor.gameObject.SetActive(value && _currentCursorType == CursorType.Default);

            if (localCursor != null && _currentCursorType == CursorType.Default)
            {
                localCursor.gameObject.SetActive(value);
                Cursor.visible = false;
                return;
            }

            if(localCursor != null)
                localCursor.gameObject.SetActive(false);
            Cursor.visible = value && _currentCursorType != CursorType.None;
        }
    }

    private bool _isCursorVisible = true;

    private CursorType _defaultCursorType;
    private CursorType _currentCursorType;
    protected override void Awake()
    {
        base.Awake();
        // Loaded synchronously because SetCursorInternal indexes this list from Start onward.
        _cursorDataList = Addressables.LoadAssetAsync<CursorDataList>("CursorDataList").WaitForCompletion();
        
        if(!localCursor && cursorRectTransform && cursorRectTransform.GetComponent<LocalCursor>())
            localCursor = cursorRectTransform.GetComponent<LocalCursor>();

        _currentCursorType = CursorType.Default;

        Cursor.lockState = CursorLockMode.None;
        Input.imeCompositionMode = IMECompositionMode.Auto;
    }

    private void Start()
    {
        // Applies Default before any scene-load callback picks a scene-specific type.
        SetCursorInternal(CursorType.Default);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void Update()
    {
        // While hidden, hiding is enforced again every frame; the hardware cursor is left alone
        // only when a local cursor exists for the Default type, because the setter already hid it.
        if(!IsCursorVisible)
        {
            if(localCursor && localCursor.gameObject.activeSelf)
                localCursor.gameObject.SetActive(false);

            if(!localCursor || _currentCursorType != CursorType.Default)
                Cursor.visible = false;
            return;
        }

        if (_currentCursorType == CursorType.Default || _currentCursorType == CursorType.None) return;

        // For texture-backed types, pressing shows the plain texture and releasing restores the
        // colorized one.
        if (Controls.Instance.UI.Click.WasPressedThisFrame())
        {
            SetCursorInternal(_currentCursorType,false);
        }

        if (Controls.Instance.UI.Click.WasReleasedThisFrame())
        {
            SetCursorInternal(_currentCursorType);
        }
    }


    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Player scenes get Pointer and all others get Default; the field is read straight away.
        _defaultCursorType = SceneLoader.IsPlayerScene ? CursorType.Pointer : CursorType.Default;
        SetCursor(Instance._defaultCursorType);
    }

    private void SetCursorInternal(CursorType cursorType, bool isColorize = true)
    {
        _currentCursorType = cursorType;
        
        // Both the hidden state and None hide every cursor, but the requested type is still
        // recorded above, so later visibility changes act on it.
        if(!IsCursorVisible || cursorType == CursorType.None)
        {
            if(localCursor)
                localCursor.gameObject.SetActive(false);

            Cursor.visible = false;
            return;
        }

        // Default without a local cursor falls through and uses the Default entry's texture.
        if(cursorType == CursorType.Default)
        {
            if (localCursor)
            {
                localCursor.gameObject.SetActive(IsCursorVisible);
                Cursor.visible = false;
                return;
            }
        }

        else
        {
            if(localCursor)
                localCursor.gameObject.SetActive(false);
        }

        // Guards the array index: with 3 entries, a type whose value is 5 fails 5 < 3 and falls
        // back to Default, which uses the local cursor if one exists and otherwise the Default
        // entry.
        if (cursorType >= (CursorType)_cursorDataList.cursorDataList.Length)
        {
            Debug.LogWarning($"CursorType {cursorType} is out of bounds for _cursorDataList. Using default.");
            cursorType = CursorType.Default;
            _currentCursorType = cursorType;
            if(localCursor)
            {
                localCursor.gameObject.SetActive(IsCursorVisible);
                Cursor.visible = false;
                return;
            }
        }

        var cursorData = _cursorDataList.cursorDataList[(int)cursorType];
        // ForceSoftware draws the texture in software rather than as an OS cursor; the hotspot
        // comes from the same entry.
        Cursor.SetCursor(isColorize ? cursorData.ColorizedCursorTexture : cursorData.CursorTexture,
            cursorData.cursorHotspot, CursorMode.ForceSoftware);
        Cursor.visible = IsCursorVisible;
    }
    
    public static void SetCursor(CursorType cursorType)
    {
        // Does nothing when no instance exists.
        if (!Instance) return;
        Instance._currentCursorType = cursorType;
        Instance.SetCursorInternal(cursorType);
    }

    public ChargeBar ChargeBarOn()
    {
        
        // Each call takes a new instance from the pool and replaces the stored reference.
        ChargeBar = PoolManager.Get(_cursorChargeBarPrefab.Value).GetComponent<ChargeBar>();

        return ChargeBar;
    }

    public void ChargeBarOff()
    {
        // Unity's null check is also true for a destroyed bar, so a destroyed instance or a
        // repeated call returns early.
        if (!ChargeBar || !ChargeBar.gameObject) return;

        PoolManager.Release(ChargeBar.gameObject);
        ChargeBar = null;
    }
}
