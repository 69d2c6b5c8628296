/*
 * Draws editor gizmos at each vertex of this object's MeshFilter mesh. They show the normal in
 * green, the tangent in red and the binormal in blue, in world space, lifted by offset along the
 * normal and scale units long.
 */
using System;
using UnityEngine;
using ZLinq;

public class MeshTangentVisualizer : MonoBehaviour
{
    public float offset = 0.01f;
    public float scale = 0.1f;

    private void OnDrawGizmos()
    {
        var meshFilter = GetComponent<MeshFilter>();

        if (meshFilter)
        {
            var mesh = meshFilter.sharedMesh;

            if (mesh)
            {
                ShowTangentSpace(mesh);
            }
        }
    }

    private Mesh SpriteToMesh(Sprite sprite)
    {
        var mesh = new Mesh();
        // The sprite's 2D vertices widen to Vector3 with z 0, and its ushort triangle indices
        // convert to int.
        mesh.SetVertices(Array.ConvertAll(sprite.vertices, i => (Vector3)i).ToList());
        mesh.SetUVs(0, sprite.uv.ToList());
        mesh.SetTriangles(Array.ConvertAll(sprite.triangles, i => (int)i), 0);

        return mesh;
    }

    Vector3 TangentFromNormal(Vector3 normal)
    {
        var tangent = Vector3.Cross(normal, Vector3.forward);

        // A normal parallel to forward gives a zero cross product, so up is used instead.
        if (tangent.magnitude == 0)
        {
            tangent = Vector3.Cross(normal, Vector3.up);
        }

        return tangent;
    }

    private void ShowTangentSpace(Mesh mesh)
    {
        var vertices = mesh.vertices;
        // Normals and tangents are indexed like the vertices, so the mesh must have them for every
        // vertex.
        var normals = mesh.normals;
        var tangents = mesh.tangents;

        for (var i = 0; i < vertices.Length; i++)
        {
            ShowTangentSpace(
              transform.TransformPoint(vertices[i]),
              transform.TransformDirection(normals[i]),
              transform.TransformDirection(tangents[i]),
              tangents[i].w
            );
        }
    }

    private void ShowTangentSpace(Vector3 vertex, Vector3 normal, Vector3 tangent, float binormalSign)
    {
        // The lift keeps the lines from sitting inside the surface.
        vertex += normal * offset;

        Gizmos.color = Color.green;
        Gizmos.DrawLine(vertex, vertex + normal * scale);

        Gizmos.color = Color.red;
        Gizmos.DrawLine(vertex, vertex + tangent * scale);

        // Tangent w is ±1; multiplying by it flips the binormal for mirrored tangent space.
        var binormal = Vector3.Cross(normal, tangent) * binormalSign;

        Gizmos.color = Color.blue;
        Gizmos.DrawLine(vertex, vertex + binormal * scale);
    }
}
