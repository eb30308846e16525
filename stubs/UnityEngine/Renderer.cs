// Stand-in for Unity's MeshFilter, Renderer, MeshRenderer, ParticleSystem and ParticleSystemRenderer,
// written from the game's calls. Nothing is drawn; a ParticleSystem counts what it emits.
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
            set { _mesh = value; own_mesh = true; }
        }
    }

    public partial class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        [NonSerialized] bool own_materials;

        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set {
                if (_materials.Length == 0) _materials = new Material[1];
                else _materials = (Material[])_materials.Clone();
                _materials[0] = value;
                own_materials = false;
            }
        }
        public Material[] sharedMaterials {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value == null ? new Material[0] : (Material[])value.Clone(); own_materials = false; }
        }
        /// <summary>As in Unity, the first read gives this renderer its own copies of its materials.</summary>
        public Material material {
            get { MakeOwnMaterials(); return _materials.Length > 0 ? _materials[0] : null; }
            set { sharedMaterial = value; own_materials = true; }
        }
        public Material[] materials {
            get { MakeOwnMaterials(); return (Material[])_materials.Clone(); }
            set { sharedMaterials = value; own_materials = true; }
        }
        void MakeOwnMaterials()
        {
            if (own_materials) return;
            var m = new Material[_materials.Length];
            for (int i = 0; i < m.Length; i++) {
                if (_materials[i]) {
                    m[i] = new Material(_materials[i]);
                    m[i].name = _materials[i].name + " (Instance)";
                }
            }
            _materials = m;
            own_materials = true;
        }
    }

    public partial class MeshRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        /// <summary>Stand-in extra: particles emitted so far.</summary>
        public int emittedCount { get; private set; }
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

        public void Emit(EmitParams emitParams, int count) { emittedCount += count; }
    }
}
