// Stand-in for the UnityChan package's spring bones: they hold the force set on them and move nothing.
using UnityEngine;

namespace UnityChan
{
    public class SpringBone : MonoBehaviour
    {
        public Vector3 springForce;
    }

    public class SpringManager : MonoBehaviour
    {
        public SpringBone[] springBones = new SpringBone[0];
    }
}
