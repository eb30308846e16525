// Stand-in for the Unity attributes the game and the stand-in use (CreateAssetMenu, RequireComponent),
// written from their uses.
using System;

namespace UnityEngine
{
    /// <summary>Editor menu entry of a ScriptableObject type; nothing at run time.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    /// <summary>AddComponent adds the required components first, as in Unity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
