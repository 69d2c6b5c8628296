/*
 * Initializes DOTween before the first scene loads, with room for 2000 tweeners and 100 sequences.
 */
using DG.Tweening;
using UnityEngine;

public class DotweenManager : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        DOTween.Init().SetCapacity(2000, 100);
    }
}
