/*
 * Serializable pair of a Mirror NetworkIdentity and its integer Ratio.
 */
using Mirror;
using UnityEngine;

namespace Floor
{
    [System.Serializable]
    internal struct RandomNetworkElement
    {
        public NetworkIdentity Element;
        public int Ratio;
    }
}
