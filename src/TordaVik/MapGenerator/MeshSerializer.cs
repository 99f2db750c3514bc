using Godot;
using System.IO;

namespace TordaVik.MapGenerator
{
    /// <summary>
    /// Reads a mesh file, little-endian: uint32 vertex count V, uint32 triangle count T, V x float32
    /// (x, y, z), then T x int32 (a, b, c).
    /// </summary>
    public static class MeshSerializer
    {
        public static ArrayMesh ReadMesh(byte[] bytes)
        {
            var reader = new BinaryReader(new MemoryStream(bytes));
            var vertices = new Vector3[reader.ReadUInt32()];
            var indices = new int[reader.ReadUInt32() * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = reader.ReadInt32();
            }

            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)ArrayMesh.ArrayType.Max);
            arrays[(int)ArrayMesh.ArrayType.Vertex] = vertices;
            arrays[(int)ArrayMesh.ArrayType.Index] = indices;
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }
    }
}
