// Stand-in for Unity's Mesh (vertices, normals, uvs and submesh indices, UploadMeshData),
// written from the game's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public sealed partial class Mesh : Object
    {
        List<Vector3> _vertices = new List<Vector3>();
        List<Vector3> _normals = new List<Vector3>();
        List<Vector4> _uv = new List<Vector4>();
        List<int[]> _indices = new List<int[]> { new int[0] };
        List<MeshTopology> _topologies = new List<MeshTopology> { MeshTopology.Triangles };
        bool _readable = true;

        public Mesh() { }

        // As in Unity, a mesh whose CPU copy went (UploadMeshData(true)) logs an error when read or changed.
        bool CanRead(string what)
        {
            if (_readable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }
        bool CanWrite()
        {
            if (_readable) return true;
            Debug.LogError($"Not allowed to change mesh '{name}' (isReadable is false)");
            return false;
        }

        public void SetVertices(List<Vector3> inVertices) { if (CanWrite()) _vertices = new List<Vector3>(inVertices); }
        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            if (CanRead("vertices")) vertices.AddRange(_vertices);
        }
        public void SetNormals(List<Vector3> inNormals) { if (CanWrite()) _normals = new List<Vector3>(inNormals); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only uv channel 0 is kept; Unity stores uvs in channels 0 to 7, but here a call for
            // any other channel changes nothing.
            if (CanWrite() && channel == 0) _uv = uvs.ConvertAll(v => new Vector4(v.x, v.y, 0, 0));
        }
        public void SetUVs(int channel, List<Vector4> uvs)
        {
            if (CanWrite() && channel == 0) _uv = new List<Vector4>(uvs);
        }

        /// <summary>As in Unity, readable even once the CPU copy went.</summary>
        public int vertexCount { get { return _vertices.Count; } }

        public int subMeshCount {
            get { return _indices.Count; }
            set {
                if (!CanWrite()) return;
                if (value < 0) value = 0;
                while (_indices.Count < value) { _indices.Add(new int[0]); _topologies.Add(MeshTopology.Triangles); }
                while (_indices.Count > value) { _indices.RemoveAt(_indices.Count - 1); _topologies.RemoveAt(_topologies.Count - 1); }
            }
        }

        bool CheckIndices(IList<int> indices, int submesh)
        {
            if (submesh < 0 || submesh >= _indices.Count) {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds (mesh '{name}', submesh {submesh} of {_indices.Count}).");
                return false;
            }
            foreach (var i in indices)
                if (i < 0 || i >= _vertices.Count) {
                    Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices (mesh '{name}', index {i} of {_vertices.Count}).");
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Unity adds baseVertex to every index and sets the bounds when calculateBounds is true;
        /// this stub ignores both arguments and checks and stores the indices as given.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (!CanWrite() || !CheckIndices(indices, submesh)) return;
            _indices[submesh] = (int[])indices.Clone();
            _topologies[submesh] = topology;
        }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool writeBounds)
        {
            SetIndices(indices, topology, submesh, writeBounds, 0);
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (triangles.Count % 3 != 0) {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);
        }

        /// <summary>With markNoLongerReadable the CPU copy goes, as in Unity.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) _readable = false;
        }

        public void Clear()
        {
            if (!CanWrite()) return;
            _vertices.Clear(); _normals.Clear(); _uv.Clear();
            _indices = new List<int[]> { new int[0] };
            _topologies = new List<MeshTopology> { MeshTopology.Triangles };
        }
    }
}
