// Stand-in for the C++ runtime's start-up members that Module1 calls (Microsoft's runtime, statically
// linked in the original module). There is no native start-up on this machine: only the managed stages run.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	// Domains that loaded the module.
	internal static int y;

	// The default-domain stage is done.
	internal static bool x;

	// Native start-up: never started here.
	internal static bool ae;

	internal static bool ab;

	internal static bool u;

	// The module's exit list: begin and end (both encoded) and its capacity.
	internal unsafe static void** ao;

	internal unsafe static void** at;

	internal static uint ap;

	// No DllMain runs here, so managed code is always safe.
	internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

	internal static __scrt_native_startup_state __scrt_current_native_startup_state;

	internal static bool cl()
	{
		return AppDomain.CurrentDomain.IsDefaultAppDomain();
	}

	internal static bool cm()
	{
		return u;
	}

	internal static void cp()
	{
		x = true;
	}

	internal unsafe static void dd(LanguageSupport* languageSupport)
	{
		if (cl())
		{
			InitializeDefaultAppDomain(languageSupport);
			defaultDomainFlag = true;
		}
		vtableProgress = Progress.Started;
		vtableProgress = Progress.Finished;
		nativeProgress = Progress.Started;
		nativeProgress = Progress.Finished;
		perProcessProgress = Progress.Started;
		_initatexit_m();
		perProcessProgress = Progress.Finished;
		perAppDomainProgress = Progress.Started;
		_initatexit_app_domain();
		perAppDomainProgress = Progress.Finished;
		isInitialized = 1;
		RegisterUnloadEvents(languageSupport);
	}

	internal unsafe static void dg()
	{
		ExitNative(null);
	}

	internal unsafe static void dt(object value)
	{
		domainObject = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal unsafe static object du()
	{
		return domainObject != null ? GCHandle.FromIntPtr(new IntPtr(domainObject)).Target : null;
	}

	internal unsafe static void dv()
	{
		if (domainObject != null)
		{
			GCHandle.FromIntPtr(new IntPtr(domainObject)).Free();
			domainObject = null;
		}
	}

	internal unsafe static void _exit_callback()
	{
		RunExitList(ref ao, ref at, ref ap);
	}

	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
	}

	// Runs the entries last first, each taken off the list before it runs, then frees the table and
	// releases the domain reference that the list's _initatexit took.
	internal unsafe static void RunExitList(ref void** begin, ref void** end, ref uint size)
	{
		if (begin == null)
		{
			return;
		}
		void** table = (void**)DecodePointer(begin);
		void** last;
		while ((last = (void**)DecodePointer(end)) > table)
		{
			end = (void**)EncodePointer(--last);
			((delegate*<void>)DecodePointer(*last))();
		}
		Marshal.FreeHGlobal((IntPtr)table);
		begin = end = null;
		size = 0;
		ReleaseDomain();
	}
}
