/*
 * Builds a two-triangle unit quad with normals along +Z, passes it to CalculatorManaged.callMorty,
 * then prints the Tangent that each vertex holds afterwards.
 */
using System;
using System.Collections.Generic;
using SB3Utility;
using SlimDX;

// A unit quad in the XY plane whose U runs along +X: every tangent comes out as (1, 0, 0, 1).
class Program
{
	static ImportedVertex Vertex(float x, float y)
	{
		// The UV copies x and y, so U grows along +X and V along +Y.
		return new ImportedVertex { Position = new Vector3(x, y, 0f), Normal = new Vector3(0f, 0f, 1f), UV = new[] { x, y } };
	}

	static void Main()
	{
		ImportedSubmesh submesh = new ImportedSubmesh
		{
			VertexList = new List<ImportedVertex> { Vertex(0f, 0f), Vertex(1f, 0f), Vertex(1f, 1f), Vertex(0f, 1f) },
			FaceList = new List<ImportedFace> { new ImportedFace { VertexIndices = new[] { 0, 1, 2 } }, new ImportedFace { VertexIndices = new[] { 0, 2, 3 } } }
		};
		CalculatorManaged.callMorty(submesh);
		for (int i = 0; i < submesh.VertexList.Count; i++)
		{
			Vector4 t = submesh.VertexList[i].Tangent;
			// W is printed as the sign.
			Console.WriteLine("vertex {0}: tangent ({1}, {2}, {3}) sign {4}", i, t.X, t.Y, t.Z, t.W);
		}
	}
}
