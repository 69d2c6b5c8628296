// Stand-in for Mirror's NetworkTransform components: in one process the transform is already where the server put it.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public struct TransformSnapshot { }

    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        public Transform target;
        public readonly SortedList<double, TransformSnapshot> clientSnapshots = new();
        public readonly SortedList<double, TransformSnapshot> serverSnapshots = new();

        public virtual void ResetState()
        {
            clientSnapshots.Clear();
            serverSnapshots.Clear();
        }

        [ClientRpc]
        public void RpcTeleport(Vector3 destination)
        {
            (target ? target : transform).position = destination;
            ResetState();
        }
    }

    public class NetworkTransformUnreliable : NetworkTransformBase { }
}
