// Stand-in for the Unity engine's rendering types. Nothing is drawn: meshes, materials and
// renderers only hold their data, and a renderer's bounds come from its mesh and transform.
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            color = source.color;
        }

        public Shader shader { get; }
        public Color color { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get => _vertices;
            set
            {
                _vertices = value;
                var box = new Bounds(value.Length > 0 ? value[0] : Vector3.zero, Vector3.zero);
                foreach (var vertex in value)
                {
                    box.Encapsulate(vertex);
                }

                bounds = box;
            }
        }

        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Fixed at one in this stub, unlike Unity, which reports the mesh's actual sub-mesh count.
        /// </summary>
        public int subMeshCount => 1;
        public Bounds bounds { get; private set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public abstract class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;

        /// <summary>The world-space box around the mesh's corners.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }

                Bounds local = mesh.bounds;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                var corners = Enumerable.Range(0, 8).Select(i => toWorld.MultiplyPoint(local.min + Vector3.Scale(local.size, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1)))).ToArray();
                var box = new Bounds(corners[0], Vector3.zero);
                foreach (var corner in corners)
                {
                    box.Encapsulate(corner);
                }

                return box;
            }
        }

        internal abstract Mesh DrawnMesh { get; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh DrawnMesh => sharedMesh;

        /// <summary>Copies the mesh in its current pose, with the transform's scale applied.</summary>
        public void BakeMesh(Mesh mesh)
        {
            // No bones are posed here: the shared vertices are only scaled by the world scale,
            // unlike Unity, which bakes the skinned pose.
            Vector3 scale = transform.localToWorldMatrix.lossyScale;
            mesh.vertices = sharedMesh.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes,
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes,
    }
}
