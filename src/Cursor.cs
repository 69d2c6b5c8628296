/*
 * Changes the OS mouse cursor by CursorType, using cursor definitions loaded from a CursorDataList
 * asset. CursorExtension builds a dictionary from type to data on the first lookup, or when
 * PreloadCursors is run. SetCursor then passes the texture and hotspot to Unity's
 * Cursor.SetCursor. The colour overload uses a tinted copy that CursorData builds and caches.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Data;
using UnityEngine;
using Object = UnityEngine.Object;

#region Scriptable Object

[CreateAssetMenu(fileName = "CursorDataList", menuName = "Create CursorDataList")]
public class CursorDataList : ScriptableObject
{
    public CursorData[] cursorDataList = Array.Empty<CursorData>();
}

#endregion

#region Cursor

public static class CursorExtension
{
    private static Dictionary<CursorType, CursorData> cursorData;
    
    [EditorButton]
    public static void PreloadCursors()
    {
        cursorData = new Dictionary<CursorType, CursorData>();
        
        var cursorDataList = Define.GetDataTable<CursorDataList>()[DataName.CursorDataList];
        
        foreach (var cursorData in cursorDataList.cursorDataList)
        {
            // TryAdd keeps the first entry for a repeated cursorType and ignores any later ones.
            CursorExtension.cursorData.TryAdd(cursorData.cursorType, cursorData);
        }
    }
    
    

    #region Set Cursor

    public static void SetCursor(this CursorType type)
    {
        var data = GetCursorData(type);

        if (data == null)
        {
            Debug.LogError("Cursor Data is Empty");
            return;
        }
        
        Cursor.SetCursor(data.CursorTexture, data.cursorHotspot, CursorMode.Auto);
    }
    
    public static void SetCursor(this CursorType type, Color color)
    {
        var data = GetCursorData(type);

        if (data == null)
        {
            Debug.LogError("Cursor Data is Empty");
            return;
        }
        
        Cursor.SetCursor(data.ColorizedCursorTexture, data.cursorHotspot, CursorMode.Auto);
    }

    #endregion
    
    #region Set Normal

    public static void SetNormalCursor()
    {
        // A null texture restores the system's default cursor.
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    #endregion
    
    #region Get Data

    public static CursorData GetCursorData(this CursorType type)
    {
        if (cursorData == null)
        {
            // The first lookup builds the dictionary. An unknown type leaves data null, which the
            // SetCursor overloads report as an error.
            PreloadCursors();
        }

        CursorExtension.cursorData.TryGetValue(type, out var data);
        return data;
    }

    #endregion
}

#endregion

#region Cursor Data

[Serializable]
public class CursorData
{   
    public CursorType cursorType;
    [SerializeField]
    private Texture2D cursorTexture;
    private Texture2D _colorizedCursorTexture;
    public Vector2 cursorHotspot;
    public Color cursorColor = Color.white;

    public Texture2D ColorizedCursorTexture
    {
        get
        {
            // Texture2D uses Unity's implicit bool, so the tint is built on first access and
            // rebuilt only if that copy has been destroyed. Later changes to cursorColor are not
            // picked up.
            if (!_colorizedCursorTexture)
            {
                _colorizedCursorTexture = ColorizeCursorTexture(cursorTexture, cursorColor);
            }
            return _colorizedCursorTexture;
        }
    }

    public Texture2D CursorTexture => cursorTexture;

    static Texture2D ColorizeCursorTexture(Texture2D texture, Color color)
    {
        var newTexture = Object.Instantiate(texture);
        for (var x = 0; x < newTexture.width; x++)
        {
            for (var y = 0; y < newTexture.height; y++)
            {
                var originalColor = newTexture.GetPixel(x, y);
                // Each channel is multiplied: white leaves a pixel unchanged, and red (1,0,0,1)
                // times grey (0.5,0.5,0.5,1) gives (0.5,0,0,1). Alpha is multiplied too.
                var newColor = color * originalColor;
                newTexture.SetPixel(x, y, newColor);
            }
        }

        newTexture.Apply();

        return newTexture;
    }
}

#endregion
