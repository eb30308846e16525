// Stand-in for Unity's MeshFilter, Renderer, MeshRenderer, ParticleSystem and ParticleSystemRenderer,
// written from the game's calls. Nothing is drawn, particles included.
using System;

namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        Mesh _mesh;
        [NonSerialized] bool own_mesh;

        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; own_mesh = false; } }
        /// <summary>As in Unity, the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh {
            get {
                if (!own_mesh) {
                    _mesh = _mesh ? Instantiate(_mesh) : new Mesh();
                    own_mesh = true;
                }
                return _mesh;
            }
        }
    }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }
        public Material[] sharedMaterials {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        Vector3 _shape_rotation;

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public Vector3 rotation { get { return ps._shape_rotation; } set { ps._shape_rotation = value; } }
        }

        public ShapeModule shape => new ShapeModule(this);

        /// <summary>
        /// In Unity this emits count particles with the given parameters; this body ignores both
        /// arguments.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }
    }
}
