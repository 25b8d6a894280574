// Stand-in for the Unity engine (UnityEngine.dll): Unity cannot run on these machines. Only the members
// that src/ calls, doing what the program relies on; nothing is drawn.
namespace UnityEngine
{
    public class Object
    {
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
