// Stand-in for Unity's Camera, Light and Graphics, written from the game's calls.
// Nothing is drawn: each camera render, each mesh renderer it sees and each draw adds one line to
// StubEngine.LastFrameDraws.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Called for each camera about to render (every enabled camera once a frame, and
        /// Render).</summary>
        public static CameraCallback onPreCull;

        static readonly List<Camera> cameras = new List<Camera>();
        [NonSerialized] readonly List<CommandBuffer> command_buffers = new List<CommandBuffer>();

        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;

        internal static Camera[] Enabled()
        {
            cameras.RemoveAll(c => !c);
            return cameras.FindAll(c => c.isActiveAndEnabled).ToArray();
        }

        internal override void OnEnableHook() { if (!cameras.Contains(this)) cameras.Add(this); }
        internal override void OnComponentRemoved() { cameras.Remove(this); }

        /// <summary>
        /// evt is ignored: in Unity the buffer runs at that point of the camera's rendering, but
        /// here it is only counted in the draw line.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { command_buffers.Add(buffer); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { command_buffers.Remove(buffer); }

        /// <summary>Renders this camera now: a draw line, then onPreCull (whose draws follow); a target
        /// texture keeps blank pixels.</summary>
        public void Render()
        {
            StubEngine.AddDraw($"camera {name} at {transform.position} looking {transform.forward}" +
                (targetTexture ? $" into texture {targetTexture.width}x{targetTexture.height}" : "") +
                (command_buffers.Count > 0 ? $" with {command_buffers.Count} command buffer(s)" : "") +
                (RenderSettings.skybox ? $" sky {RenderSettings.skybox.name}" : ""));
            foreach (var root in StubEngine.RootObjects())
                foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
                    if (r.enabled && r.gameObject.activeInHierarchy && (cullingMask & (1 << r.gameObject.layer)) != 0) {
                        var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                        StubEngine.AddDraw($"MeshRenderer {r.name} mesh {(mesh ? mesh.vertexCount + " vertices" : "none")}" +
                            $" materials {string.Join(", ", Array.ConvertAll(r.sharedMaterials, m => m ? m.name : "null"))}");
                    }
            try {
                onPreCull?.Invoke(this);
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }
    }

    public partial class Light : Behaviour
    {
        internal static readonly List<Light> all = new List<Light>();
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;

        internal override void OnEnableHook() { if (!all.Contains(this)) all.Add(this); }
        internal override void OnComponentRemoved() { all.Remove(this); }
    }

    public static partial class Graphics
    {
        /// <summary>
        /// properties, castShadows and receiveShadows are ignored in this stub; Unity uses them for
        /// the draw.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices,
            int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer,
            Camera camera)
        {
            if (count < 0 || count > 1023 || count > matrices.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
            var first = count > 0 ? (Vector3)matrices[0].GetColumn(3) : Vector3.zero;
            StubEngine.AddDraw($"DrawMeshInstanced {Name(mesh)} submesh {submeshIndex} material {Name(material)} count {count}" +
                $" first at {first} layer {layer}" + (camera ? $" camera {camera.name}" : ""));
        }

        static string Name(Object o) { return o ? o.name : "null"; }
    }

    /// <summary>Per-draw material properties (the game passes none).</summary>
    public sealed partial class MaterialPropertyBlock { }
}
