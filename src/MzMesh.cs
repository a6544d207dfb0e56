using UnityEngine;

namespace BriteNor
{
    // Mesh helpers: a mesh whose isReadable is false cannot be read or rebuilt on the CPU.
    public static class MzMesh
    {
        // true if the transform's shared mesh is not readable (isReadable == false)
        public static bool NotReadable(Transform t)
        {
            if (t == null) return false;
            MeshFilter f = t.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return false;
            return !f.sharedMesh.isReadable;
        }
    }
}
