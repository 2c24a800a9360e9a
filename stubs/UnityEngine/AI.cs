// Stand-in for Unity's navigation (UnityEngine.AI), which is not available here. The nav mesh is
// flat: every point is walkable unless NavMesh.WalkableAreas holds boxes, then only points inside
// them are. Agents walk straight toward their destination at their speed, once per frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Closest snaps a point to the nearest point inside the walkable boxes, and sampling, path
    /// calculation and the agents all go through it. Each NavMeshAgent adds itself to a static list
    /// when it is constructed. TickAll removes agents that are no longer alive and steps each
    /// active one.
    /// </summary>
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentClimb { get; set; }
        public float agentSlope { get; set; }
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners => (Vector3[])points.Clone();
        public int GetCornersNonAlloc(Vector3[] results) { int n = System.Math.Min(points.Length, results.Length); System.Array.Copy(points, results, n); return n; }
        public void ClearCorners() { points = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Walkable boxes; when empty, everywhere is walkable.</summary>
        public static readonly List<Bounds> WalkableAreas = new List<Bounds>();
        /// <summary>The agent types (index 0 is the default humanoid type, id 0).</summary>
        public static readonly List<(NavMeshBuildSettings settings, string name)> AgentTypes =
            new List<(NavMeshBuildSettings, string)> { (new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.4f, agentSlope = 45f }, "Humanoid") };

        internal static bool Closest(Vector3 p, out Vector3 onMesh)
        {
            if (WalkableAreas.Count == 0) { onMesh = p; return true; }
            onMesh = p; float best = float.MaxValue; bool any = false;
            foreach (var b in WalkableAreas)
            {
                var c = b.ClosestPoint(p);
                float d = (c - p).sqrMagnitude;
                if (d < best) { best = d; onMesh = c; any = true; }
            }
            return any;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!Closest(sourcePosition, out Vector3 p)) return false;
            float d = Vector3.Distance(p, sourcePosition);
            if (d > maxDistance) return false;
            hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, mask = 1, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        /// <summary>
        /// Ignores areaMask and gives only two corners, the snapped start and the snapped target,
        /// with no routing around anything; in Unity the path bends around parts that cannot be
        /// walked.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!Closest(sourcePosition, out Vector3 a)) return false;
            Closest(targetPosition, out Vector3 b);
            path.points = new[] { a, b };
            path.status = (b - targetPosition).sqrMagnitude < 1e-4f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        /// <summary>
        /// Always returns false, so nothing ever blocks the line, and reports the target as the
        /// hit; Unity returns true, with the blocking point, when the line leaves the nav mesh.
        /// </summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition) };
            return false;
        }
        public static int GetSettingsCount() => AgentTypes.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => AgentTypes[index].settings;
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            foreach (var t in AgentTypes) if (t.settings.agentTypeID == agentTypeID) return t.settings;
            return new NavMeshBuildSettings { agentTypeID = -1 };
        }
        public static string GetSettingsNameFromID(int agentTypeID)
        {
            foreach (var t in AgentTypes) if (t.settings.agentTypeID == agentTypeID) return t.name;
            return null;
        }
        /// <summary>
        /// Every name but "Walkable" gives -1 here, unlike Unity, whose built-in "Not Walkable" and
        /// "Jump" areas give 1 and 2.
        /// </summary>
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : -1;
    }

    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> agents = new List<NavMeshAgent>();
        public NavMeshAgent() { agents.Add(this); }

        Vector3? target;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => velocity;
        /// <summary>
        /// Setting nextPosition does nothing here, unlike Unity, where it moves the agent's
        /// simulated position.
        /// </summary>
        public Vector3 nextPosition { get => transform.position; set { } }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Closest(transform.position, out Vector3 p) && (p - transform.position).sqrMagnitude < 0.01f;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => target.HasValue;
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathComplete;
        public Vector3 destination { get => target ?? transform.position; set => SetDestination(value); }
        public Vector3 steeringTarget => target ?? transform.position;
        public float remainingDistance => target.HasValue ? Vector3.Distance(Flat(transform.position), Flat(target.Value)) : 0f;
        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); if (target.HasValue) { p.points = new[] { transform.position, target.Value }; p.status = pathStatus; } return p; }
            set => SetPath(value);
        }
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public bool SetDestination(Vector3 d)
        {
            if (!isActiveAndEnabled || !isOnNavMesh) return false;
            NavMesh.Closest(d, out Vector3 onMesh);
            pathStatus = (onMesh - d).sqrMagnitude < 1e-4f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            target = onMesh;
            return true;
        }
        public bool SetPath(NavMeshPath p)
        {
            if (p == null || p.points.Length == 0) return false;
            target = p.points[p.points.Length - 1]; pathStatus = p.status; return true;
        }
        public bool CalculatePath(Vector3 d, NavMeshPath p) => NavMesh.CalculatePath(transform.position, d, areaMask, p);
        public bool Warp(Vector3 p)
        {
            if (!NavMesh.Closest(p, out Vector3 q)) return false;
            transform.position = q; target = null; velocity = Vector3.zero; return true;
        }
        public void ResetPath() { target = null; velocity = Vector3.zero; }
        /// <summary>
        /// Adds the offset to the position without keeping it inside the walkable boxes, unlike
        /// Unity, whose Move keeps the agent on the nav mesh.
        /// </summary>
        public void Move(Vector3 offset) { transform.position += offset; }
        public void Stop() { isStopped = true; }
        public void Resume() { isStopped = false; }

        /// <summary>Walks toward the destination; called once per frame by the frame loop.</summary>
        internal void Update()
        {
            if (!target.HasValue || isStopped || transform == null) { velocity = Vector3.zero; return; }
            Vector3 pos = transform.position, to = target.Value - pos;
            to.y = 0f;
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 1e-3f)) { velocity = Vector3.zero; if (stoppingDistance <= 0f) target = null; return; }
            float step = Mathf.Min(speed * Time.deltaTime, dist);
            Vector3 dir = to / dist;
            transform.position = pos + dir * step;
            velocity = dir * speed;
            if (updateRotation) transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            if (dist - step <= 1e-3f && stoppingDistance <= 0f) { target = null; velocity = Vector3.zero; }
        }

        internal static void TickAll()
        {
            agents.RemoveAll(a => !a.Alive);
            foreach (var a in agents.ToArray())
                if (a.isActiveAndEnabled) a.Update();
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public Vector3 velocity { get; set; }
    }
}
