// Stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, Mesh and BoneWeight:
// nothing is drawn; materials, meshes and flags are held so they read back, bounds are real maths.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        // Slots whose material this renderer already copied for .material(s) (Unity's instancing).
        private readonly HashSet<Material> own = new HashSet<Material>();
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set
            {
                if (mats.Length == 0)
                {
                    mats = new Material[1];
                }
                mats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // Reading .material gives this renderer its own copy of the first material (once).
        public Material material
        {
            // Unity's material property also has a setter; this stub has only the getter, so a
            // renderer's first material can be replaced only through sharedMaterial or
            // sharedMaterials.
            get
            {
                if (mats.Length == 0 || mats[0] == null)
                {
                    return null;
                }
                mats[0] = Own(mats[0]);
                return mats[0];
            }
        }

        private Material Own(Material m)
        {
            if (own.Contains(m))
            {
                return m;
            }
            Material copy = new Material(m);
            copy.name = m.name + " (Instance)";
            own.Add(copy);
            return copy;
        }

        // World-space box around the renderer's mesh (a point at the transform without one).
        public Bounds bounds
        {
            get
            {
                Mesh m = BoundsMesh();
                if (m == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds lb = m.bounds;
                Vector3 mn = lb.min, mx = lb.max;
                Bounds w = new Bounds(transform.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z);
                    w.Encapsulate(transform.TransformPoint(c));
                }
                return w;
            }
        }

        internal virtual Mesh BoundsMesh()
        {
            return null;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            GetPropertyBlock(properties, -1);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock b;
            blocks.TryGetValue(materialIndex, out b);
            properties.CopyFrom(b);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            SetPropertyBlock(properties, -1);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
            blocks[materialIndex] = b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null ? f.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        /// <summary>
        /// In Unity, a skinned renderer's bounds follow its localBounds and root bone. Here they
        /// come from the shared mesh's stored bounds under this renderer's own transform, whatever
        /// pose the bones are in.
        /// </summary>
        internal override Mesh BoundsMesh()
        {
            return sharedMesh;
        }

        public void BakeMesh(Mesh mesh)
        {
            BakeMesh(mesh, false);
        }

        // Skins the shared mesh by its bones' current poses into this renderer's space; with
        // useScale the renderer's own scale stays in the result.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            Mesh src = sharedMesh;
            if (src == null || mesh == null)
            {
                return;
            }
            Vector3[] v = src.vertices;
            Matrix4x4[] bind = src.bindposes;
            BoneWeight[] w = src.boneWeights;
            Transform[] b = bones;
            Matrix4x4 toLocal = useScale
                ? Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse
                : transform.worldToLocalMatrix;
            bool skin = b != null && bind.Length == b.Length && w.Length == v.Length && b.Length > 0;
            Vector3[] outV = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 world;
                if (skin)
                {
                    BoneWeight q = w[i];
                    world = Skin(v[i], q.boneIndex0, q.weight0, bind, b)
                        + Skin(v[i], q.boneIndex1, q.weight1, bind, b)
                        + Skin(v[i], q.boneIndex2, q.weight2, bind, b)
                        + Skin(v[i], q.boneIndex3, q.weight3, bind, b);
                }
                else
                {
                    world = transform.TransformPoint(v[i]);
                }
                outV[i] = toLocal.MultiplyPoint3x4(world);
            }
            // Unity's baked mesh also carries normals, tangents and UVs. Here only skinned
            // positions and triangles are written, and everything else stays as Clear leaves it.
            mesh.Clear();
            mesh.vertices = outV;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++)
            {
                mesh.SetTriangles(src.GetTriangles(s), s);
            }
        }

        private static Vector3 Skin(Vector3 v, int bone, float weight, Matrix4x4[] bind, Transform[] b)
        {
            if (weight == 0f || bone < 0 || bone >= b.Length || b[bone] == null)
            {
                return Vector3.zero;
            }
            return (b[bone].localToWorldMatrix * bind[bone]).MultiplyPoint3x4(v) * weight;
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool owned;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set
            {
                m_mesh = value;
                owned = false;
            }
        }

        // Reading .mesh gives this filter its own copy of the shared mesh (once), as the engine does.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !owned)
                {
                    Mesh copy = Instantiate(m_mesh);
                    copy.name = m_mesh.name + " Instance";
                    m_mesh = copy;
                    owned = true;
                }
                return m_mesh;
            }
            set
            {
                m_mesh = value;
                owned = true;
            }
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Vector4[] tans = new Vector4[0];
        private int[][] subs = { new int[0] };
        private SubMeshDescriptor[] descs = { new SubMeshDescriptor() };
        private Bounds m_bounds;

        public Mesh()
        {
            isReadable = true;
            bindposes = new Matrix4x4[0];
            boneWeights = new BoneWeight[0];
        }

        public bool isReadable { get; internal set; }

        public IndexFormat indexFormat { get; set; }

        public int vertexCount
        {
            get { return verts.Length; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set
            {
                verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])norms.Clone(); }
            set { norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])uvs.Clone(); }
            set { uvs = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])tans.Clone(); }
            set { tans = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        // All sub-meshes' triangles, one after another.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                for (int s = 0; s < subs.Length; s++)
                {
                    all.AddRange(GetTriangles(s));
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public Matrix4x4[] bindposes { get; set; }

        public BoneWeight[] boneWeights { get; set; }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public int subMeshCount
        {
            get { return subs.Length; }
            set
            {
                int n = Mathf.Max(0, value);
                int[][] ns = new int[n][];
                SubMeshDescriptor[] nd = new SubMeshDescriptor[n];
                for (int i = 0; i < n; i++)
                {
                    ns[i] = i < subs.Length ? subs[i] : new int[0];
                    nd[i] = i < descs.Length ? descs[i] : new SubMeshDescriptor();
                }
                subs = ns;
                descs = nd;
            }
        }

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            tans = new Vector4[0];
            subs = new[] { new int[0] };
            descs = new[] { new SubMeshDescriptor() };
            m_bounds = new Bounds();
        }

        // The indices a sub-mesh draws: its descriptor's window over its index list.
        public int[] GetTriangles(int submesh)
        {
            int[] all = subs[submesh];
            SubMeshDescriptor d = descs[submesh];
            int start = Mathf.Clamp(d.indexStart, 0, all.Length);
            int count = Mathf.Clamp(d.indexCount, 0, all.Length - start);
            int[] r = new int[count];
            System.Array.Copy(all, start, r, 0, count);
            return r;
        }

        /// <summary>
        /// Unity's SetTriangles recalculates the mesh bounds by default. This stub never touches
        /// the bounds here, so they stay as the last vertices assignment, RecalculateBounds or
        /// SetSubMesh left them.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            int[][] ns = (int[][])subs.Clone();
            ns[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            subs = ns;
            SubMeshDescriptor[] nd = (SubMeshDescriptor[])descs.Clone();
            nd[submesh] = new SubMeshDescriptor(0, ns[submesh].Length);
            descs = nd;
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles != null ? triangles.ToArray() : null, submesh);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals.ToArray();
        }

        /// <summary>
        /// Unity keeps UV channels 0 to 7. This stub stores only channel 0 and silently drops data
        /// given for any other channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs.ToArray();
            }
        }

        public void SetTangents(List<Vector4> inTangents)
        {
            tangents = inTangents.ToArray();
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            return descs[index];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags)
        {
            SubMeshDescriptor[] nd = (SubMeshDescriptor[])descs.Clone();
            nd[index] = desc;
            descs = nd;
            // Unity checks the descriptor's index range unless DontValidateIndices is set. This
            // stub never checks: any start and count are stored as given and only clamped later,
            // when GetTriangles reads them.
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                RecalculateBounds();
            }
        }

        // Only a hint to the engine's upload path.
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            for (int i = 1; i < verts.Length; i++)
            {
                b.Encapsulate(verts[i]);
            }
            m_bounds = b;
        }

        // Face normals summed per vertex and normalised (shared vertices are smoothed).
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[verts.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = verts[t[i]], b = verts[t[i + 1]], c = verts[t[i + 2]];
                Vector3 f = Vector3.Cross(b - a, c - a);
                n[t[i]] += f;
                n[t[i + 1]] += f;
                n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            norms = n;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity also defines TwoSided = 2, which is missing here.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    [System.Flags]
    public enum MeshUpdateFlags
    {
        /// <summary>
        /// Unity also defines Default = 0, DontResetBoneBounds = 2 and DontNotifyMeshUsers = 4,
        /// which are missing here.
        /// </summary>
        DontValidateIndices = 1,
        DontRecalculateBounds = 8
    }

    public struct SubMeshDescriptor
    {
        /// <summary>
        /// Unity's descriptor also holds topology, baseVertex, firstVertex, vertexCount and bounds.
        /// This stub keeps only the index window.
        /// </summary>
        public SubMeshDescriptor(int indexStart, int indexCount)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
        }

        public int indexStart { get; set; }

        public int indexCount { get; set; }
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5
    }

    public enum CompareFunction
    {
        LessEqual = 4
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }
}
