/*
 * Switches which one of several configured objects is shown, running in edit mode as well as play
 * mode. When `Update` sees that `_activeIndex` has changed, it activates only the matching entry's
 * object and flips its two sorting-group lists in opposite directions. It then reports the newly
 * active object, or null, through `OnActiveIndexChanged`.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;


[ExecuteAlways]
public class AnimationActiveControl : MonoBehaviour
{
    [SerializeField]
    private int _activeIndex = 0;

    [SerializeField]
    private List<ActiveSetting> _activeSettings = new List<ActiveSetting>();

    /// <summary>
    /// Starts at -1 so the first `Update` applies the setting even when `_activeIndex` is 0.
    /// </summary>
    private int _lastActiveIndex = -1;

    public System.Action<GameObject> OnActiveIndexChanged;

    void Update()
    {
        if(_activeSettings.Count == 0)
            return;
        if(_lastActiveIndex == _activeIndex)
            return;
        _lastActiveIndex = _activeIndex;

        // An out-of-range index matches no entry, so every object is deactivated and every
        // `DeactiveSortingGroups` entry is enabled.
        for(int i = 0; i < _activeSettings.Count; i++)
        {
            _activeSettings[i].ActiveObject.SetActive(i == _activeIndex);
            foreach(var sortingGroup in _activeSettings[i].ActiveSortingGroups)
            {
                sortingGroup.enabled = i == _activeIndex;
            }
            foreach(var sortingGroup in _activeSettings[i].DeactiveSortingGroups)
            {
                sortingGroup.enabled = i != _activeIndex;
            }
        }
        // The bounds check keeps an out-of-range index from throwing; listeners receive null
        // instead.
        if(_activeSettings.Count > _activeIndex && _activeIndex >= 0)
            OnActiveIndexChanged?.Invoke(_activeSettings[_activeIndex].ActiveObject);
        else
            OnActiveIndexChanged?.Invoke(null);
    }

    [System.Serializable]
    public struct ActiveSetting
    {
        public GameObject ActiveObject;
        public List<SortingGroup> ActiveSortingGroups;
        public List<SortingGroup> DeactiveSortingGroups;
    }
}
