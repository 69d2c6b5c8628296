// Stand-in for Mirror's Transport: the component the NetworkManager sends through; in one process in host mode nothing crosses a wire.
using UnityEngine;

namespace Mirror
{
    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
    }
}
