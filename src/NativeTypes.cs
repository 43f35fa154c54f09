/*
 * Empty structs whose explicit Size gives each its native byte width, so pointer arithmetic and
 * stackalloc step by that width, plus two three-state enums.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Native types of the module, opaque and sized like their native layouts.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct SMikkTSpaceContext
{
}

[StructLayout(LayoutKind.Sequential, Size = 72)]
internal struct STriInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct e
{
}

internal class ThisModule
{
}

/// <summary>
/// Members take 0, 1 and 2 in declared order, so a default value is NotStarted.
/// </summary>
internal enum Progress
{
	NotStarted,
	Started,
	Finished
}

internal enum __scrt_native_startup_state
{
	uninitialized,
	initializing,
	initialized
}
