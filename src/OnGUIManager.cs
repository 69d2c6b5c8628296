/*
 * Stores debug strings in a static dictionary keyed by name. Awake destroys the object, and OnGUI
 * has an empty body.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[SingletonLifeTime(LifeTime.Application)]
public class OnGUIManager : MonoSingleton<OnGUIManager>
{
    private static readonly Dictionary<string, string> GUIDict = new();

    public static void SetKeyGUI(string key, object value)
    {
        GUIDict[key] = value.ToString();
    }

    /// <summary>
    /// The key defaults to the calling member's name, so each caller keeps only its latest value.
    /// </summary>
    public static void SetGUI(object value, [CallerMemberNameAttribute] string caller = "")
    {
        string str = $"{value}";
        if (value == null)
        {
            str = "null";
        }
        GUIDict[caller] = str;
    }

    protected override void Awake()
    {
        Destroy(gameObject);
    }

    private void OnGUI()
    {
    }

    [SerializeField]
    private int fontSize = 30;
}
