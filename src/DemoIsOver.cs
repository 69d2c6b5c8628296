/*
 * A scene-scoped singleton that activates a serialized text object when TextOn is called.
 */
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class DemoIsOver : MonoSingleton<DemoIsOver>
{
    [SerializeField] private GameObject _textGameObject;

    public void TextOn()
    {
        _textGameObject.SetActive(true);
    }
}
