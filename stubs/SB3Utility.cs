// Stand-in for SB3Utility, the caller's core library: the imported mesh data this library reads and writes.
using System.Collections.Generic;
using SlimDX;

namespace SB3Utility
{
	public class ImportedSubmesh
	{
		public List<ImportedVertex> VertexList { get; set; }
		public List<ImportedFace> FaceList { get; set; }
	}

	public class ImportedFace
	{
		public int[] VertexIndices { get; set; }
	}

	public class ImportedVertex
	{
		public Vector3 Position { get; set; }
		public Vector3 Normal { get; set; }
		public float[] UV { get; set; }
		public Vector4 Tangent { get; set; }
	}
}
