using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Needs a MeshFilter on the same object. Reading mesh gives this object its own mesh copy, and
/// Clear runs first so old indices never outrun the new vertices.
/// </summary>
public class TEMP3 : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Generate a single line
        var square = new Geometry.LineMesh(
            new List<Vector3>()
            {
                new Vector3(0f, 0f, 0f),
                new Vector3(2f, 0f, 0f),
            },
            new List<int>() {
                0, 1,
            });

        // Make the unity mesh
        var unity_mesh = GetComponent<MeshFilter>().mesh;

        // Clear it
        unity_mesh.Clear();

        // Update the vertices
        unity_mesh.SetVertices(square.l_vertices);

        // Update the uv values
        unity_mesh.SetUVs(0, square.l_uvs);

        // Update the triangles
        unity_mesh.SetTriangles(square.l_triangles, 0);
    }
}
