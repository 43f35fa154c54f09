using System;
using System.Runtime.InteropServices;
using SB3Utility;

public partial class CalculatorManaged
{
	/// <summary>
	/// Convenience overload that always passes true as the second argument.
	/// </summary>
	public static void callMorty(ImportedSubmesh submesh)
    {
        callMorty(submesh, true);
    }

	/// <summary>
	/// Writes every vertex's tangent: smooth merges the tangent spaces of faces meeting at a vertex
	/// (threshold 180 degrees), otherwise each face keeps its own (threshold 0).
	/// </summary>
	public unsafe static void callMorty(ImportedSubmesh submesh, bool smooth)
	{
		SMikkTSpaceContext context;
		GCHandle handle = GCHandle.Alloc(submesh);
		try
		{
			*(int*)((nint)(&context) + 4) = ((IntPtr)handle).ToInt32();
			if (smooth)
			{
				Module1.genTangSpaceDefault(&context);
			}
			else
			{
				Module1.genTangSpace(&context, 0f);
			}
		}
		finally
		{
			handle.Free();
		}
	}
}
