/*
 * Chooses one prefab by weighted ratio and assigns it before calling the base Awake. Example:
 * ratios 1 and 3 sum to 4; a roll of 2 is not below 1 but is below 4, so the second element is
 * chosen.
 */
using Mirror;
using UnityEngine;

namespace Floor
{
    public class MapRandomNetworkElementSpawner : MapNetworkElement
    {
        [SerializeField] private RandomNetworkElement[] _elements;

        protected override void Awake()
        {
            prefab = GetRandomElement();
            base.Awake();
        }

        private NetworkIdentity GetRandomElement()
        {
            int ratioSum = 0;
            foreach (var element in _elements)
                ratioSum += element.Ratio;
            // The integer upper bound is exclusive, so each element wins with odds Ratio /
            // ratioSum; when every ratio is zero, no element matches and null is returned.
            var randomValue = Random.Range(0, ratioSum);
            var ratioAccumulator = 0;

            foreach (var element in _elements)
            {
                ratioAccumulator += element.Ratio;
                
                if(randomValue < ratioAccumulator)
                    return element.Element;
            }
            return null;
        }
    }
}
