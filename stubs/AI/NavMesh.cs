// Stand-in for UnityEngine.AI: with no baked navmesh the whole plane is walkable; an agent given a destination moves its transform toward it at its speed each frame.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public static class NavMesh
    {
        /// <summary>
        /// An unknown area name gives 3 in this stub, unlike Unity, which returns -1; the three
        /// built-in names map as Unity's do.
        /// </summary>
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : 3;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new() { agentTypeID = index };

        /// <summary>
        /// Always succeeds here and puts the hit at the source position itself, whatever
        /// maxDistance is. Unity returns false when no navmesh lies within maxDistance, and
        /// otherwise gives the nearest navmesh point.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = true, mask = areaMask };
            return true;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        // The path is runtime state: an instance made by Instantiate starts without one.
        sealed class Run
        {
            public Vector3 Destination;
            public bool HasPath, Tracked;
        }

        Run _run;
        int _runOwner;
        Run R => ModuleLoop.Own(this, ref _run, ref _runOwner);

        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public int agentTypeID { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, v.y, 0f);

        public bool SetDestination(Vector3 target)
        {
            R.Destination = target;
            R.HasPath = true;
            if (!R.Tracked) { R.Tracked = true; ModuleLoop.Every(Step); }
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            R.HasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        // Run each frame by the player loop: steps toward the destination in the plane of the 2D world, keeping z.
        bool Step(float deltaTime)
        {
            if (this == null) return R.Tracked = false;
            if (!R.HasPath || !isActiveAndEnabled) return true;
            if (isStopped) { velocity = Vector3.zero; return true; }
            var pos = transform.position;
            var to = Flat(R.Destination - pos);
            float dist = to.magnitude;
            if (dist <= 1e-4f) { velocity = Vector3.zero; return true; }
            velocity = to / dist * speed;
            transform.position = pos + to / dist * Mathf.Min(speed * deltaTime, dist);
            return true;
        }
    }
}
