/*
 * Fills the pool on Awake. Each entry takes the component at componentIndex on its prefab and
 * preloads count copies under that component's runtime type, all with the same isPinned flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace _02.Scripts
{
    public class PreloadManager : MonoBehaviour
    {
        [System.Serializable]
        public struct PreloadData
        {
            public GameObject prefab;
            public int componentIndex;
            public int count;
        }

        [SerializeField] public List<PreloadData> preloads = new();
        [SerializeField] private bool isPinned = true;

        private void Awake()
        {
            foreach (var data in preloads)
            {
                // componentIndex must be valid for the prefab.
                var component = data.prefab.GetComponentAtIndex(data.componentIndex);
                PoolManager.Preload(component, data.count, isPinned, component.GetType());
            }
        }
    }
}
