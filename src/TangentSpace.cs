using System;

/// <summary>
/// The MikkTSpace tangent-space generator behind genTangSpaceDefault. A corner is named by the index
/// face * 4 + vertex until welding points it at the first corner equal to it. STriInfo, as ints: 0..2
/// the neighbour face per edge, 3..5 the group per corner, 6..8 and 9..11 the unit first order
/// derivatives vOs and vOt, 15 the flags (1 degenerate, 4 groups with any, 8 orientation
/// preserving), 16 the first of its three tangent spaces, which are four floats: xyz and the orientation.
/// </summary>
internal partial class Module1
{
	internal unsafe static int genTangSpace(SMikkTSpaceContext* pContext, float fAngularThreshold)
	{
		int nrFaces = GetNumFaces(pContext);
		int nrTriangles = 0;
		for (int f = 0; f < nrFaces; f++)
		{
			if (GetNumVerticesOfFace(pContext, f) == 3)
			{
				nrTriangles++;
			}
		}
		if (nrTriangles <= 0)
		{
			return 0;
		}
		int nrCorners = nrTriangles * 3;
		int* piTriListIn = (int*)malloc((uint)(nrCorners * 4));
		STriInfo* pTriInfos = (STriInfo*)malloc((uint)(nrTriangles * sizeof(STriInfo)));
		float* psTspace = (float*)malloc((uint)(nrCorners * 16));
		int* pGroups = (int*)malloc((uint)(nrCorners * 16));
		int* pGroupTriangles = (int*)malloc((uint)(nrCorners * 4));
		float* pVertexData = (float*)malloc((uint)(nrCorners * 32));
		int* pCells = (int*)malloc(2049 * 4 + (uint)(nrCorners * 4));
		int result = 0;
		if (piTriListIn != null && pTriInfos != null && psTspace != null && pGroups != null && pGroupTriangles != null && pVertexData != null && pCells != null)
		{
			int t = 0;
			for (int f = 0; f < nrFaces; f++)
			{
				if (GetNumVerticesOfFace(pContext, f) == 3)
				{
					int* info = (int*)(pTriInfos + t);
					info[15] = 0;
					info[16] = t * 3;
					for (int i = 0; i < 3; i++)
					{
						piTriListIn[t * 3 + i] = (f << 2) | i;
					}
					t++;
				}
			}
			WeldVertices(pContext, piTriListIn, nrCorners, pVertexData, pCells);
			// Degenerate triangles are marked and moved behind the good ones, which keep their order.
			float* p = stackalloc float[9];
			int nrGood = 0;
			for (t = 0; t < nrTriangles; t++)
			{
				int* v = piTriListIn + t * 3;
				for (int i = 0; i < 3; i++)
				{
					GetPosition(pContext, p + i * 3, v[i] >> 2, v[i] & 3);
				}
				if (v[0] == v[1] || v[1] == v[2] || v[0] == v[2] || SamePosition(p, p + 3) || SamePosition(p + 3, p + 6) || SamePosition(p, p + 6))
				{
					((int*)(pTriInfos + t))[15] |= 1;
					continue;
				}
				for (int i = 0; i < 3; i++)
				{
					int swap = v[i];
					v[i] = piTriListIn[nrGood * 3 + i];
					piTriListIn[nrGood * 3 + i] = swap;
				}
				STriInfo swapInfo = pTriInfos[t];
				pTriInfos[t] = pTriInfos[nrGood];
				pTriInfos[nrGood] = swapInfo;
				nrGood++;
			}
			InitTriInfo(pContext, pTriInfos, piTriListIn, nrTriangles, nrGood);
			int* pEdges = (int*)malloc((uint)(nrGood * 36));
			if (pEdges != null)
			{
				BuildNeighborsFast(pTriInfos, pEdges, piTriListIn, nrGood);
				free(pEdges);
			}
			else
			{
				BuildNeighborsSlow(pTriInfos, piTriListIn, nrGood);
			}
			int nrGroups = Build4RuleGroups(pTriInfos, pGroups, pGroupTriangles, piTriListIn, nrGood);
			for (int i = 0; i < nrCorners; i++)
			{
				float* ts = psTspace + i * 4;
				ts[0] = 1f;
				ts[1] = ts[2] = ts[3] = 0f;
			}
			result = GenerateTSpaces(psTspace, pTriInfos, pGroups, nrGroups, pGroupTriangles, piTriListIn, (float)Math.Cos(fAngularThreshold * Math.PI / 180.0), pContext);
			// A corner of a degenerate triangle takes the tangent space of a good corner of its vertex.
			for (t = nrGood; t < nrTriangles; t++)
			{
				for (int i = 0; i < 3; i++)
				{
					for (int j = 0; j < nrGood * 3; j++)
					{
						if (piTriListIn[j] == piTriListIn[t * 3 + i])
						{
							float* source = psTspace + (((int*)(pTriInfos + j / 3))[16] + j % 3) * 4;
							float* target = psTspace + (((int*)(pTriInfos + t))[16] + i) * 4;
							for (int k = 0; k < 4; k++)
							{
								target[k] = source[k];
							}
							break;
						}
					}
				}
			}
			if (result != 0)
			{
				t = 0;
				for (int f = 0; f < nrFaces; f++)
				{
					if (GetNumVerticesOfFace(pContext, f) == 3)
					{
						for (int i = 0; i < 3; i++)
						{
							float* ts = psTspace + (t * 3 + i) * 4;
							SetTSpaceBasic(pContext, ts, (ts[3] != 0f) ? 1f : (-1f), f, i);
						}
						t++;
					}
				}
			}
		}
		free(piTriListIn);
		free(pTriInfos);
		free(psTspace);
		free(pGroups);
		free(pGroupTriangles);
		free(pVertexData);
		free(pCells);
		return result;
	}

	/// <summary>
	/// Points every corner at the first corner equal to it in position, normal and UV. The corners are
	/// sorted into 2048 cells along the longest axis of their bounds, and compared within a cell only.
	/// </summary>
	internal unsafe static void WeldVertices(SMikkTSpaceContext* pContext, int* piTriList, int nrCorners, float* pVertexData, int* pCells)
	{
		float* min = stackalloc float[3];
		float* max = stackalloc float[3];
		for (int c = 0; c < nrCorners; c++)
		{
			float* v = pVertexData + c * 8;
			int index = piTriList[c];
			GetPosition(pContext, v, index >> 2, index & 3);
			GetNormal(pContext, v + 3, index >> 2, index & 3);
			GetTexCoord(pContext, v + 6, index >> 2, index & 3);
			for (int k = 0; k < 3; k++)
			{
				min[k] = (c == 0 || v[k] < min[k]) ? v[k] : min[k];
				max[k] = (c == 0 || v[k] > max[k]) ? v[k] : max[k];
			}
		}
		float dx = max[0] - min[0];
		float dy = max[1] - min[1];
		float dz = max[2] - min[2];
		int channel = (dx > dy && dx > dz) ? 0 : ((dy > dz) ? 1 : 2);
		// pCells[cell] counts, then ends, the cell's run of corners in pTable.
		int* pTable = pCells + 2049;
		for (int k = 0; k < 2049; k++)
		{
			pCells[k] = 0;
		}
		for (int c = 0; c < nrCorners; c++)
		{
			pCells[FindGridCell(min[channel], max[channel], pVertexData[c * 8 + channel]) + 1]++;
		}
		for (int k = 1; k < 2049; k++)
		{
			pCells[k] += pCells[k - 1];
		}
		for (int c = 0; c < nrCorners; c++)
		{
			pTable[pCells[FindGridCell(min[channel], max[channel], pVertexData[c * 8 + channel])]++] = c;
		}
		for (int cell = 0; cell < 2048; cell++)
		{
			for (int a = (cell == 0) ? 0 : pCells[cell - 1]; a < pCells[cell]; a++)
			{
				for (int b = (cell == 0) ? 0 : pCells[cell - 1]; b < a; b++)
				{
					float* va = pVertexData + pTable[a] * 8;
					float* vb = pVertexData + pTable[b] * 8;
					int k = 0;
					while (k < 8 && va[k] == vb[k])
					{
						k++;
					}
					if (k == 8)
					{
						piTriList[pTable[a]] = piTriList[pTable[b]];
						break;
					}
				}
			}
		}
	}

	internal unsafe static int CornerOf(int* v, int index)
	{
		return (v[0] == index) ? 0 : ((v[1] == index) ? 1 : 2);
	}

	internal unsafe static bool SamePosition(float* a, float* b)
	{
		return a[0] == b[0] && a[1] == b[1] && a[2] == b[2];
	}

	internal static bool NotZero(float fX)
	{
		return Math.Abs(fX) > 1.17549435E-38f;
	}

	internal unsafe static float Dot(float* a, float* b)
	{
		return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
	}

	/// <summary>
	/// Writes v less its part along the unit normal n, scaled to unit length where it has a length.
	/// </summary>
	internal unsafe static void ProjectNormalized(float* result, float* v, float* n)
	{
		float d = Dot(n, v);
		for (int k = 0; k < 3; k++)
		{
			result[k] = v[k] - d * n[k];
		}
		float length = (float)Math.Sqrt(Dot(result, result));
		if (NotZero(length))
		{
			for (int k = 0; k < 3; k++)
			{
				result[k] /= length;
			}
		}
	}

	/// <summary>
	/// Clears every triangle's neighbours and groups, and gives each good triangle its unit derivatives
	/// of position along U (vOs) and V (vOt), signed by its UV orientation. A triangle whose UV area
	/// or derivatives vanish keeps the flag that lets it group with any orientation.
	/// </summary>
	internal unsafe static void InitTriInfo(SMikkTSpaceContext* pContext, STriInfo* pTriInfos, int* piTriListIn, int nrTriangles, int nrGood)
	{
		float* p = stackalloc float[9];
		float* uv = stackalloc float[6];
		for (int t = 0; t < nrTriangles; t++)
		{
			int* info = (int*)(pTriInfos + t);
			float* vOs = (float*)(info + 6);
			float* vOt = (float*)(info + 9);
			for (int i = 0; i < 3; i++)
			{
				info[i] = -1;
				info[3 + i] = -1;
				vOs[i] = vOt[i] = 0f;
			}
			info[15] |= 4;
			if (t >= nrGood)
			{
				continue;
			}
			for (int i = 0; i < 3; i++)
			{
				int index = piTriListIn[t * 3 + i];
				GetPosition(pContext, p + i * 3, index >> 2, index & 3);
				GetTexCoord(pContext, uv + i * 2, index >> 2, index & 3);
			}
			float t21x = uv[2] - uv[0];
			float t21y = uv[3] - uv[1];
			float t31x = uv[4] - uv[0];
			float t31y = uv[5] - uv[1];
			float fSignedAreaSTx2 = t21x * t31y - t21y * t31x;
			for (int k = 0; k < 3; k++)
			{
				float d1 = p[3 + k] - p[k];
				float d2 = p[6 + k] - p[k];
				vOs[k] = t31y * d1 - t21y * d2;
				vOt[k] = -t31x * d1 + t21x * d2;
			}
			if (fSignedAreaSTx2 > 0f)
			{
				info[15] |= 8;
			}
			if (NotZero(fSignedAreaSTx2))
			{
				float fAbsArea = Math.Abs(fSignedAreaSTx2);
				float fLenOs = (float)Math.Sqrt(Dot(vOs, vOs));
				float fLenOt = (float)Math.Sqrt(Dot(vOt, vOt));
				float fS = (fSignedAreaSTx2 > 0f) ? 1f : (-1f);
				for (int k = 0; k < 3; k++)
				{
					vOs[k] = NotZero(fLenOs) ? (vOs[k] * fS / fLenOs) : vOs[k];
					vOt[k] = NotZero(fLenOt) ? (vOt[k] * fS / fLenOt) : vOt[k];
				}
				if (NotZero(fLenOs / fAbsArea) && NotZero(fLenOt / fAbsArea))
				{
					info[15] &= -5;
				}
			}
		}
	}

	/// <summary>
	/// Links the triangles across shared edges: the edges, as (lower index, higher index, face), are
	/// sorted, and an edge is joined to an equal one that runs the other way in its triangle.
	/// </summary>
	internal unsafe static void BuildNeighborsFast(STriInfo* pTriInfos, int* pEdges, int* piTriListIn, int iNrTrianglesIn)
	{
		int nrEdges = iNrTrianglesIn * 3;
		for (int k = 0; k < nrEdges; k++)
		{
			int i0 = piTriListIn[k];
			int i1 = piTriListIn[(k % 3 < 2) ? (k + 1) : (k - 2)];
			pEdges[k * 3] = (i0 < i1) ? i0 : i1;
			pEdges[k * 3 + 1] = (i0 < i1) ? i1 : i0;
			pEdges[k * 3 + 2] = k / 3;
		}
		if (nrEdges > 1)
		{
			SortEdges(pEdges, 0, nrEdges - 1);
		}
		for (int k = 0; k < nrEdges; k++)
		{
			int* edge = pEdges + k * 3;
			int i0A, i1A, edgeA;
			GetEdge(&i0A, &i1A, &edgeA, piTriListIn + edge[2] * 3, edge[0], edge[1]);
			int* neighborsA = (int*)(pTriInfos + edge[2]);
			for (int m = k + 1; neighborsA[edgeA] == -1 && m < nrEdges && pEdges[m * 3] == edge[0] && pEdges[m * 3 + 1] == edge[1]; m++)
			{
				int i0B, i1B, edgeB;
				int faceB = pEdges[m * 3 + 2];
				GetEdge(&i0B, &i1B, &edgeB, piTriListIn + faceB * 3, edge[0], edge[1]);
				int* neighborsB = (int*)(pTriInfos + faceB);
				if (i0A == i1B && i1A == i0B && neighborsB[edgeB] == -1)
				{
					neighborsA[edgeA] = faceB;
					neighborsB[edgeB] = edge[2];
				}
			}
		}
	}

	/// <summary>
	/// In-place quicksort of (i0, i1, face) triples from iLeft to iRight inclusive.
	/// </summary>
	internal unsafe static void SortEdges(int* pEdges, int iLeft, int iRight)
	{
		int left = iLeft;
		int right = iRight;
		int* pivot = stackalloc int[3];
		for (int k = 0; k < 3; k++)
		{
			pivot[k] = pEdges[(iLeft + iRight) / 2 * 3 + k];
		}
		while (left <= right)
		{
			while (CompareEdges(pEdges + left * 3, pivot) < 0)
			{
				left++;
			}
			while (CompareEdges(pEdges + right * 3, pivot) > 0)
			{
				right--;
			}
			if (left <= right)
			{
				for (int k = 0; k < 3; k++)
				{
					int swap = pEdges[left * 3 + k];
					pEdges[left * 3 + k] = pEdges[right * 3 + k];
					pEdges[right * 3 + k] = swap;
				}
				left++;
				right--;
			}
		}
		if (iLeft < right)
		{
			SortEdges(pEdges, iLeft, right);
		}
		if (left < iRight)
		{
			SortEdges(pEdges, left, iRight);
		}
	}

	internal unsafe static int CompareEdges(int* a, int* b)
	{
		int k = 0;
		while (k < 2 && a[k] == b[k])
		{
			k++;
		}
		return a[k].CompareTo(b[k]);
	}

	/// <summary>
	/// Gathers, around each corner of a triangle that has its own orientation, the triangles that reach
	/// it across shared edges with the same orientation. A group is four ints: its triangle count, the
	/// offset of its triangles in pGroupTriangles, the vertex, and 1 where it preserves orientation.
	/// </summary>
	internal unsafe static int Build4RuleGroups(STriInfo* pTriInfos, int* pGroups, int* pGroupTriangles, int* piTriListIn, int iNrTrianglesIn)
	{
		int nrGroups = 0;
		int offset = 0;
		for (int f = 0; f < iNrTrianglesIn; f++)
		{
			int* info = (int*)(pTriInfos + f);
			for (int i = 0; i < 3; i++)
			{
				if ((info[15] & 4) == 0 && info[3 + i] == -1)
				{
					int* group = pGroups + nrGroups * 4;
					group[0] = 0;
					group[1] = offset;
					group[2] = piTriListIn[f * 3 + i];
					group[3] = ((info[15] & 8) != 0) ? 1 : 0;
					AssignRecur(piTriListIn, pTriInfos, f, pGroups, nrGroups, pGroupTriangles);
					offset += group[0];
					nrGroups++;
				}
			}
		}
		return nrGroups;
	}

	internal unsafe static void AssignRecur(int* piTriListIn, STriInfo* pTriInfos, int iMyTriIndex, int* pGroups, int iGroup, int* pGroupTriangles)
	{
		int* info = (int*)(pTriInfos + iMyTriIndex);
		int* group = pGroups + iGroup * 4;
		int* v = piTriListIn + iMyTriIndex * 3;
		int i = CornerOf(v, group[2]);
		if (info[3 + i] != -1)
		{
			return;
		}
		// A triangle that groups with any orientation takes the orientation of its first group.
		if ((info[15] & 4) != 0 && info[3] == -1 && info[4] == -1 && info[5] == -1)
		{
			info[15] = (info[15] & -9) | ((group[3] != 0) ? 8 : 0);
		}
		if ((((info[15] & 8) != 0) ? 1 : 0) != group[3])
		{
			return;
		}
		pGroupTriangles[group[1] + group[0]++] = iMyTriIndex;
		info[3 + i] = iGroup;
		if (info[i] >= 0)
		{
			AssignRecur(piTriListIn, pTriInfos, info[i], pGroups, iGroup, pGroupTriangles);
		}
		int right = info[(i > 0) ? (i - 1) : 2];
		if (right >= 0)
		{
			AssignRecur(piTriListIn, pTriInfos, right, pGroups, iGroup, pGroupTriangles);
		}
	}

	/// <summary>
	/// Splits each group into subgroups: a triangle's subgroup holds the members whose vOs and vOt,
	/// projected on the vertex normal, are both within the threshold of its own (fThresCos is the cosine
	/// of the threshold angle). Each distinct subgroup gets one tangent, written to its members' corners.
	/// Returns 0 when memory runs out.
	/// </summary>
	internal unsafe static int GenerateTSpaces(float* psTspace, STriInfo* pTriInfos, int* pGroups, int nrGroups, int* pGroupTriangles, int* piTriListIn, float fThresCos, SMikkTSpaceContext* pContext)
	{
		int maxFaces = 1;
		for (int g = 0; g < nrGroups; g++)
		{
			maxFaces = Math.Max(maxFaces, pGroups[g * 4]);
		}
		int* pMembers = (int*)malloc((uint)(maxFaces * 4));
		int* pSubGroups = (int*)malloc((uint)(maxFaces * maxFaces * 4));
		int* pSubGroupSizes = (int*)malloc((uint)(maxFaces * 4));
		float* pSubGroupTspace = (float*)malloc((uint)(maxFaces * 12));
		int result = (pMembers != null && pSubGroups != null && pSubGroupSizes != null && pSubGroupTspace != null) ? 1 : 0;
		float* n = stackalloc float[3];
		float* vOs = stackalloc float[12];
		float* vOt = vOs + 3;
		float* vOs2 = vOs + 6;
		float* vOt2 = vOs + 9;
		for (int g = 0; g < nrGroups && result != 0; g++)
		{
			int* group = pGroups + g * 4;
			int* triangles = pGroupTriangles + group[1];
			GetNormal(pContext, n, group[2] >> 2, group[2] & 3);
			int nrUnique = 0;
			for (int i = 0; i < group[0]; i++)
			{
				int f = triangles[i];
				int* info = (int*)(pTriInfos + f);
				ProjectNormalized(vOs, (float*)(info + 6), n);
				ProjectNormalized(vOt, (float*)(info + 9), n);
				int nrMembers = 0;
				for (int j = 0; j < group[0]; j++)
				{
					int* info2 = (int*)(pTriInfos + triangles[j]);
					ProjectNormalized(vOs2, (float*)(info2 + 6), n);
					ProjectNormalized(vOt2, (float*)(info2 + 9), n);
					if (((info[15] | info2[15]) & 4) != 0 || triangles[j] == f || (Dot(vOs, vOs2) > fThresCos && Dot(vOt, vOt2) > fThresCos))
					{
						pMembers[nrMembers++] = triangles[j];
					}
				}
				if (nrMembers > 1)
				{
					QuickSort(pMembers, 0, nrMembers - 1, 39871946u);
				}
				int l = 0;
				for (; l < nrUnique; l++)
				{
					int k = 0;
					while (pSubGroupSizes[l] == nrMembers && k < nrMembers && pSubGroups[l * maxFaces + k] == pMembers[k])
					{
						k++;
					}
					if (k == nrMembers)
					{
						break;
					}
				}
				if (l == nrUnique)
				{
					for (int k = 0; k < nrMembers; k++)
					{
						pSubGroups[l * maxFaces + k] = pMembers[k];
					}
					pSubGroupSizes[l] = nrMembers;
					EvalTspace(pSubGroupTspace + l * 3, pMembers, nrMembers, piTriListIn, pTriInfos, pContext, group[2]);
					nrUnique++;
				}
				float* target = psTspace + (info[16] + CornerOf(piTriListIn + f * 3, group[2])) * 4;
				for (int k = 0; k < 3; k++)
				{
					target[k] = pSubGroupTspace[l * 3 + k];
				}
				target[3] = group[3];
			}
		}
		free(pMembers);
		free(pSubGroups);
		free(pSubGroupSizes);
		free(pSubGroupTspace);
		return result;
	}

	/// <summary>
	/// The tangent of a subgroup at a vertex: the members' projected vOs, each weighted by the member's
	/// angle at the vertex, summed and normalized. Members that group with any orientation add nothing.
	/// </summary>
	internal unsafe static void EvalTspace(float* result, int* face_indices, int iFaces, int* piTriListIn, STriInfo* pTriInfos, SMikkTSpaceContext* pContext, int iVertexRepresentitive)
	{
		float* n = stackalloc float[3];
		float* p = stackalloc float[9];
		float* vOs = stackalloc float[9];
		float* v1 = vOs + 3;
		float* v2 = vOs + 6;
		GetNormal(pContext, n, iVertexRepresentitive >> 2, iVertexRepresentitive & 3);
		result[0] = result[1] = result[2] = 0f;
		for (int face = 0; face < iFaces; face++)
		{
			int f = face_indices[face];
			int* info = (int*)(pTriInfos + f);
			if ((info[15] & 4) != 0)
			{
				continue;
			}
			int* v = piTriListIn + f * 3;
			int i = CornerOf(v, iVertexRepresentitive);
			int i0 = v[(i > 0) ? (i - 1) : 2];
			int i2 = v[(i < 2) ? (i + 1) : 0];
			GetPosition(pContext, p, i0 >> 2, i0 & 3);
			GetPosition(pContext, p + 3, v[i] >> 2, v[i] & 3);
			GetPosition(pContext, p + 6, i2 >> 2, i2 & 3);
			for (int k = 0; k < 3; k++)
			{
				p[k] -= p[3 + k];
				p[6 + k] -= p[3 + k];
			}
			ProjectNormalized(vOs, (float*)(info + 6), n);
			ProjectNormalized(v1, p, n);
			ProjectNormalized(v2, p + 6, n);
			float fAngle = (float)Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(v1, v2))));
			for (int k = 0; k < 3; k++)
			{
				result[k] += fAngle * vOs[k];
			}
		}
		float length = (float)Math.Sqrt(Dot(result, result));
		if (NotZero(length))
		{
			for (int k = 0; k < 3; k++)
			{
				result[k] /= length;
			}
		}
	}
}
