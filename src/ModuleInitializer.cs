namespace System.Runtime.CompilerServices
{
	// net48 lacks this attribute; the compiler and Mono only look for it by name.
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
	}
}

internal partial class Module1
{
	/// <summary>
	/// The module's start: runs the load stages on first use of the assembly.
	/// </summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal unsafe static void InitializeModule()
	{
		LanguageSupport languageSupport;
		ConstructLanguageSupport(&languageSupport);
		try
		{
			InitializeLanguageSupport(&languageSupport);
		}
		finally
		{
			DestroyLanguageSupport(&languageSupport);
		}
	}
}
