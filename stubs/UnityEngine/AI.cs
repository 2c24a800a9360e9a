// Stand-in for Unity's navigation (UnityEngine.AI), which is not available here.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
}
