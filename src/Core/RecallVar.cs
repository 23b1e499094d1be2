using UnityEngine;

namespace SimpleBlackBox.Core
{
    /// <summary>One recall variable: a position (and rotation) recorded on a moon.</summary>
    internal sealed class RecallVar
    {
        internal string Kind;          // "pos", the only kind so far
        internal string Name;
        internal string SourceObject;  // "me" or "cruiser"
        internal string Planet;
        internal Vector3 Pos;
        internal Vector3 Rot;          // Euler angles
    }
}
