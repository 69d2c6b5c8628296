/*
 * Shows one icon per destructible pillar under the boss health bar. Initialize subscribes to
 * pillar-count changes and map generation. Each generation rebuilds the icons from the current
 * count, and each count change shows the first count icons intact and the rest broken.
 */
using R3;
using UnityEngine;
using Utils;

namespace Prototype.Boss.BomberBoss
{
    public class BomberHud : MonoBehaviour
    {
        [SerializeField] private Sprite pillarIcon;
        [SerializeField] private Sprite breakedPillarIcon;
        [SerializeField] private UnityEngine.UI.Image bomberIconPrefab;
        private BomberMap _map;

        public void Initialize(BomberMap map)
        {
            _map = map;
            _map.OnPillarCountChanged += UpdateCount;
            UpdateCount(_map.DestructiblePillarCount);
            bomberIconPrefab.gameObject.SetActive(false);

            map.OnGenerate.AsObservable().Subscribe(_ => InitializePillars());
            InitializePillars();
        }

        private void InitializePillars()
        {
            foreach (Transform child in transform)
            {
                // The hidden template icon is also a child, so it is kept while clones are
                // destroyed. Destroy is deferred to the end of the frame, so old clones still
                // exist this frame.
                if (child != bomberIconPrefab.transform)
                    Destroy(child.gameObject);
            }

            for (var i = 0; i < _map.DestructiblePillarCount; i++)
            {
                var icon = Instantiate(bomberIconPrefab, transform);
                icon.gameObject.SetActive(true);
                icon.sprite = pillarIcon;
            }
        }

        private void UpdateCount(int count)
        {
            var index = 0;
            foreach (Transform child in transform)
            {
                if (child == bomberIconPrefab.transform) continue;
                // Example: a count of 3 with five icons shows three intact icons, then two broken
                // ones.
                child.GetComponent<UnityEngine.UI.Image>().sprite = index < count ? pillarIcon : breakedPillarIcon;
                index++;
            }
        }

        private void OnDestroy()
        {
            if (_map != null)
                _map.OnPillarCountChanged -= UpdateCount;
        }
    }
}
