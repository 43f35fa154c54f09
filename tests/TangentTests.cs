/*
 * Checks tangent generation on small flat meshes, then calls the helpers behind it straight on
 * Module1 with raw pointers: grid cells, sorting, neighbour search and edge lookup.
 */
using System.Collections.Generic;
using SB3Utility;
using SlimDX;
using Xunit;

public unsafe class TangentTests
{
	// Five floats a vertex (x, y, z, u, v), all with the normal +Z; three indices a face.
	static ImportedSubmesh Mesh(float[] xyzuv, params int[] indices)
	{
		ImportedSubmesh mesh = new ImportedSubmesh { VertexList = new List<ImportedVertex>(), FaceList = new List<ImportedFace>() };
		for (int i = 0; i < xyzuv.Length; i += 5)
		{
			mesh.VertexList.Add(new ImportedVertex { Position = new Vector3(xyzuv[i], xyzuv[i + 1], xyzuv[i + 2]), Normal = new Vector3(0f, 0f, 1f), UV = new[] { xyzuv[i + 3], xyzuv[i + 4] } });
		}
		for (int i = 0; i < indices.Length; i += 3)
		{
			mesh.FaceList.Add(new ImportedFace { VertexIndices = new[] { indices[i], indices[i + 1], indices[i + 2] } });
		}
		return mesh;
	}

	// U along +X, or mirrored; the last face is degenerate and takes the tangents of its vertices.
	[Theory]
	[InlineData(1f)]
	[InlineData(-1f)]
	public void AFlatQuadGetsItsTangentAlongU(float u)
	{
		// Corners of the unit square, with U running from 0 to u along X, so the tangent is
		// (u,0,0) and its fourth component carries the sign, -1 when mirrored.
		ImportedSubmesh mesh = Mesh(new[] { 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, u, 0f, 1f, 1f, 0f, u, 1f, 0f, 1f, 0f, 0f, 1f }, 0, 1, 2, 0, 2, 3, 0, 1, 1);
		CalculatorManaged.callMorty(mesh);
		foreach (ImportedVertex vertex in mesh.VertexList)
		{
			Assert.Equal(new Vector4(u, 0f, 0f, u), vertex.Tangent);
		}
	}

	// The second face's U turns 45 degrees; vertex 1 is shared, and the second face writes it last.
	[Theory]
	[InlineData(true, 0.92388f, -0.38268f)]
	[InlineData(false, 0.70711f, -0.70711f)]
	public void FacesMeetingAtAVertexShareATangentOnlyWhenSmooth(bool smooth, float x, float y)
	{
		// Vertex 0 touches only the first face. Unsmoothed, vertex 1 keeps the second face's
		// (0.70711,-0.70711); smoothed, it takes the normalised sum with (1,0), which is the
		// cosine and sine of -22.5 degrees.
		ImportedSubmesh mesh = Mesh(new[] { 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f, 1f, 2f, 0f, 0f, 2f, 1f }, 0, 1, 2, 1, 3, 2);
		CalculatorManaged.callMorty(mesh, smooth);
		Assert.Equal(new Vector4(1f, 0f, 0f, 1f), mesh.VertexList[0].Tangent);
		Assert.Equal(x, mesh.VertexList[1].Tangent.X, 4);
		Assert.Equal(y, mesh.VertexList[1].Tangent.Y, 4);
	}

	[Fact]
	public void AnEmptySubmeshIsLeftAlone()
	{
		// A single vertex and no faces, so the tangent stays all zero.
		ImportedSubmesh mesh = Mesh(new[] { 0f, 0f, 0f, 0f, 0f });
		CalculatorManaged.callMorty(mesh);
		Assert.Equal(default(Vector4), mesh.VertexList[0].Tangent);
	}

	[Fact]
	public void GridCellsAndSortingFollowTheirRules()
	{
		// The results fit 2048 cells over the range 0 to 10: 5 lies halfway and gives 1024, while
		// the top value and anything below clamp to 2047 and 0.
		Assert.Equal(1024, Module1.FindGridCell(0f, 10f, 5f));
		Assert.Equal(2047, Module1.FindGridCell(0f, 10f, 10f));
		Assert.Equal(0, Module1.FindGridCell(0f, 10f, -1f));
		int[] values = { 5, 3, 9, 1, 3, 7 };
		fixed (int* p = values)
		{
			Module1.QuickSort(p, 0, values.Length - 1, 39871946u);
		}
		Assert.Equal(new[] { 1, 3, 3, 5, 7, 9 }, values);
	}

	[Fact]
	public void NeighboursJoinOnlyAcrossAnEdgeOfOppositeWinding()
	{
		// Edge 1-2 runs forward in the first triangle and backward in the second, so they join at
		// the first's edge 1 and the second's edge 0. The same direction in both joins nothing.
		Assert.Equal(new[] { -1, 1, -1, 0, -1, -1 }, Neighbours(0, 1, 2, 2, 1, 3));
		Assert.Equal(new[] { -1, -1, -1, -1, -1, -1 }, Neighbours(0, 1, 2, 1, 2, 3));
	}

	static int[] Neighbours(params int[] triangles)
	{
		// The first three ints of each 72-byte STriInfo act as edge-neighbour slots, preset to -1.
		STriInfo* infos = stackalloc STriInfo[2];
		int[] result = new int[6];
		for (int t = 0; t < 2; t++)
		{
			for (int i = 0; i < 3; i++)
			{
				((int*)(infos + t))[i] = -1;
			}
		}
		fixed (int* list = triangles)
		{
			Module1.BuildNeighborsSlow(infos, list, 2);
		}
		for (int k = 0; k < 6; k++)
		{
			result[k] = ((int*)(infos + k / 3))[k % 3];
		}
		return result;
	}

	[Theory]
	[InlineData(8, 9, 1, 8, 9)]
	[InlineData(9, 7, 2, 9, 7)]
	[InlineData(8, 7, 0, 7, 8)]
	public void GetEdgeFollowsTheTrianglesWinding(int i0, int i1, int edge, int out0, int out1)
	{
		// Edge n runs from corner n to the next, wrapping round, so 8,7 is edge 0 and comes back
		// in winding order as 7,8.
		int* indices = stackalloc int[] { 7, 8, 9 };
		int o0, o1, number;
		Module1.GetEdge(&o0, &o1, &number, indices, i0, i1);
		Assert.Equal(new[] { edge, out0, out1 }, new[] { number, o0, o1 });
	}
}
