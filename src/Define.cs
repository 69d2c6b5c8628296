/*
 * Static access to scene objects that are found by lookup and then cached: the main camera, the
 * first active Cinemachine camera, and the objects named UICamera and FadeParent. The camera
 * caches are dropped on every scene load so they are found again in the new scene. Also holds
 * helpers for canvas coordinates, pointer buttons, random enum values and addressable data tables.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public static class Define
{
    // camera
    private static Camera _mainCam = null;
    private static Camera _uiCam = null;

    private static Transform _fadeParent;

    // CinemachineCamera
    private static CinemachineCamera _cinemachineCamera;

    public static Camera MainCam
    {
        get
        {
            // Unity's null comparison is also true for a destroyed camera, so a destroyed cache is
            // looked up again.
            if (_mainCam == null)
            {
                _mainCam = Camera.main;
            }
                

            return _mainCam;
        }
    }

    public static CinemachineCamera CinemachineCamera
    {
        get
        {
            if (_cinemachineCamera == null)
                _cinemachineCamera = UnityEngine.Object.FindAnyObjectByType<CinemachineCamera>(FindObjectsInactive.Exclude);
            
            return _cinemachineCamera;
        }
    }

    public static Camera UICam
    {
        get
        {
            if (_uiCam == null)
            {
                // GameObject.Find returns only active objects, so this needs an active object
                // named UICamera; without one, the GetComponent call throws.
                _uiCam = GameObject.Find("UICamera").GetComponent<Camera>();
            }

            return _uiCam;
        }
    }

    public static Transform FadeParent
    {
        get
        {
            if (_fadeParent == null)
            {
                _fadeParent = GameObject.Find("FadeParent").transform;
            }

            return _fadeParent;
        }
    }

    /// <summary>
    /// Runs once at startup and subscribes for the life of the application.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    private static void Initialize()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // _fadeParent is not reset here; its null check finds it again once the old object is
        // destroyed.
        _mainCam = null;
        _uiCam = null;
        _cinemachineCamera = null;
    }

    public static Vector2 MousePos;

    public static Vector2 WorldToCanvasPoint(this RectTransform @this, Vector3 worldPosition, [NotNull] Camera worldCamera, out bool success, Camera canvasCamera = null)
    {
        // The world point goes into screen space through worldCamera, then into the rect's local
        // space through canvasCamera, which stays null for an overlay canvas; success is false
        // when the point cannot be placed on the rect's plane.
        success = RectTransformUtility.ScreenPointToLocalPointInRectangle(
            @this,
            worldCamera.WorldToScreenPoint(worldPosition),
            canvasCamera,
            out var result
        );
        return result;
    }
    public static Vector2 WorldToCanvasPoint(this RectTransform @this, Vector3 worldPosition, [NotNull] Camera worldCamera, Camera canvasCamera = null)
    {

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            @this,
            worldCamera.WorldToScreenPoint(worldPosition),
            canvasCamera,
            out var result
        );
        return result;
    }

    public static bool CheckDragButton(PointerEventData pointerEventData,
        PointerEventData.InputButton inputButton = PointerEventData.InputButton.Left)
    {
        // A null event counts as no match.
        if (pointerEventData == null) return false;
        return pointerEventData.button == inputButton;
    }

    public static T GetRandomEnum<T>(int startPos = 0, int? length = null) where T : Enum
    {
        var enums = Enum.GetValues(typeof(T));
        // Picks by position in the value list, and the upper bound is exclusive. For a four-value
        // enum, startPos 1 picks index 1 to 3, while length 3 with startPos 1 picks only 1 or 2,
        // so length acts as an end index, not a count.
        if(length == null) return (T)enums.GetValue(UnityEngine.Random.Range(startPos, enums.Length));
        else return (T)enums.GetValue(UnityEngine.Random.Range(startPos, (int)length));
    }

    /// <summary>
    /// Each T gets its own static dictionary, shared by every call for that type.
    /// </summary>
    private static class DataTable<T> where T : UnityEngine.Object
    {
        public static readonly Dictionary<DataName, T> Assets = new();
    }

    /// <summary>
    /// The data assets of type T by name, each loaded from Addressables under its DataName on the
    /// first call and kept.
    /// </summary>
    public static Dictionary<DataName, T> GetDataTable<T>() where T : UnityEngine.Object
    {
        var assets = DataTable<T>.Assets;
        // A non-empty table is returned as is; if no name loaded an asset, the next call tries all
        // of them again.
        if (assets.Count > 0) return assets;
        foreach (DataName name in Enum.GetValues(typeof(DataName)))
        {
            var asset = Addressables.LoadAssetAsync<T>(name.ToString()).WaitForCompletion();
            // Names with no asset of type T are left out of the table.
            if (asset) assets[name] = asset;
        }
        return assets;
    }
}
