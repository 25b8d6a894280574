// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements.Experimental), written
// because Unity cannot run here. src/ only imports this namespace (CuttingScreen.cs) and uses nothing from
// it; this empty class makes the namespace exist.
namespace UnityEngine.UIElements.Experimental
{
    public static class Easing
    {
    }
}
