using SB3Utility;

public partial class CalculatorManaged
{
	/// <summary>
	/// Convenience overload that always passes true as the second argument.
	/// </summary>
	public static void callMorty(SB3Utility.ImportedSubmesh submesh)
    {
        callMorty(submesh, true);
    }
}
