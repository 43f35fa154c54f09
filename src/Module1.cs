/*
 * Supplies the per-triangle callbacks for MikkTSpace tangent generation on an ImportedSubmesh,
 * with grid, sort and edge-adjacency helpers, plus the load and unload plumbing of a mixed managed
 * and native module. The mesh callbacks get the submesh from a GCHandle value stored at byte
 * offset 4 of the SMikkTSpaceContext, so that handle must be allocated before tangent generation
 * starts and stay alive until it returns. SetTSpaceBasic writes results into the same vertex list
 * the getters read. Loading sets a failure message, increments y and runs initialization; if that
 * fails, Cleanup undoes the increment and a ModuleLoadException carries the last message set.
 * Shutdown goes through DomainUnload, which ModuleUninitializer calls on domain unload or process
 * exit.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using SB3Utility;
using SlimDX;
using b;

internal partial class Module1
{
	/// <summary>
	/// Holds a GCHandle value as a raw pointer. GetDomainHandle turns it back into a GCHandle, and
	/// null means no domain object is recorded.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* domainObject;

	/// <summary>
	/// Counts AddDomainReference calls not yet matched by RemoveDomainReference. dv is called when
	/// the count falls back to zero.
	/// </summary>
	[FixedAddressValueType]
	internal static int domainReferenceCount;

	// The exit lists are void**: Mono cannot load a pointer to a function pointer.
	[FixedAddressValueType]
	internal unsafe static void** __onexitbegin_app_domain;

	/// <summary>
	/// Next free slot of the app-domain exit list. _initatexit_app_domain sets it equal to the
	/// begin pointer, which marks the list as empty.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void** __onexitend_app_domain;

	/// <summary>
	/// Capacity of that list in entries, not in bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// The first DomainUnload that passes the isInitialized check sets this to 1 atomically. Later
	/// unload or exit events then skip teardown until ResetUninitializeStarted clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitializeStarted;

	[FixedAddressValueType]
	internal static Progress vtableProgress;

	[FixedAddressValueType]
	internal static Progress nativeProgress;

	/// <summary>
	/// While this is zero, DomainUnload does nothing.
	/// </summary>
	[FixedAddressValueType]
	internal static int isInitialized;

	[FixedAddressValueType]
	internal static Progress perAppDomainProgress;

	[FixedAddressValueType]
	internal static bool defaultDomainFlag;

	[FixedAddressValueType]
	internal static Progress perProcessProgress;

	/// <summary>
	/// Windows pointer encoding. A value returned here is only usable as an address after it has
	/// been passed through DecodePointer.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public static extern unsafe void* EncodePointer(void* _Ptr);

	[DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public static extern unsafe void* DecodePointer(void* _Ptr);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* malloc(uint size);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void free(void* memory);

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	[DllImport("KERNEL32.dll", EntryPoint = "Sleep", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void __security_init_cookie();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	/// <summary>
	/// Every callback below gets the submesh the same way: the int at byte offset 4 of the context
	/// is a GCHandle value, and its Target is the ImportedSubmesh. The face count is also the
	/// triangle count, because every face reports 3 vertices.
	/// </summary>
	internal unsafe static int GetNumFaces(SMikkTSpaceContext* context)
	{
		return ((ImportedSubmesh)((GCHandle)(IntPtr)(*(int*)((nint)context + 4))).Target).FaceList.Count;
	}

	internal unsafe static int GetNumVerticesOfFace(SMikkTSpaceContext* context, int primnum)
	{
		// Every face is treated as a triangle, so vtxnum in the getters is expected to be 0, 1 or
		// 2.
		return 3;
	}

	internal unsafe static void GetPosition(SMikkTSpaceContext* context, float* pos, int primnum, int vtxnum)
	{
		ImportedSubmesh importedSubmesh = (ImportedSubmesh)((GCHandle)(IntPtr)(*(int*)((nint)context + 4))).Target;
		// Lookup goes from face to vertex index to shared vertex, so faces that share a vertex
		// read the same position.
		Vector3 position = importedSubmesh.VertexList[importedSubmesh.FaceList[primnum].VertexIndices[vtxnum]].Position;
		pos[0] = position[0];
		pos[1] = position[1];
		pos[2] = position[2];
	}

	internal unsafe static void GetNormal(SMikkTSpaceContext* context, float* normal, int primnum, int vtxnum)
	{
		ImportedSubmesh importedSubmesh = (ImportedSubmesh)((GCHandle)(IntPtr)(*(int*)((nint)context + 4))).Target;
		Vector3 vertexNormal = importedSubmesh.VertexList[importedSubmesh.FaceList[primnum].VertexIndices[vtxnum]].Normal;
		normal[0] = vertexNormal[0];
		normal[1] = vertexNormal[1];
		normal[2] = vertexNormal[2];
	}

	internal unsafe static void GetTexCoord(SMikkTSpaceContext* context, float* uv, int primnum, int vtxnum)
	{
		ImportedSubmesh importedSubmesh = (ImportedSubmesh)((GCHandle)(IntPtr)(*(int*)((nint)context + 4))).Target;
		// Only the first two UV components are copied. A UV array shorter than two throws
		// IndexOutOfRangeException.
		float[] vertexUV = importedSubmesh.VertexList[importedSubmesh.FaceList[primnum].VertexIndices[vtxnum]].UV;
		uv[0] = vertexUV[0];
		uv[1] = vertexUV[1];
	}

	internal unsafe static void SetTSpaceBasic(SMikkTSpaceContext* context, float* tangentu, float sign, int primnum, int vtxnum)
	{
		ImportedSubmesh importedSubmesh = (ImportedSubmesh)((GCHandle)(IntPtr)(*(int*)((nint)context + 4))).Target;
		// The handedness sign goes into W, so Tangent holds both the direction and the bitangent
		// sign. The write goes to the shared vertex, so a vertex used by several faces keeps
		// whichever tangent is written last.
		Vector4 tangent = new Vector4(tangentu[0], tangentu[1], tangentu[2], sign);
		importedSubmesh.VertexList[importedSubmesh.FaceList[primnum].VertexIndices[vtxnum]].Tangent = tangent;
	}

	internal unsafe static int genTangSpaceDefault(SMikkTSpaceContext* pContext)
	{
		return genTangSpace(pContext, 180f);
	}

	/// <summary>
	/// Maps fVal linearly onto 2048 buckets from fMin to fMax and clamps results outside that
	/// range. Example: fMin 0, fMax 10 and fVal 5 give 0.5 * 2048 = 1024. fVal 10 gives 2048, which
	/// is clamped to 2047. A value below fMin gives a negative cell, which is clamped to 0.
	/// </summary>
	internal static int FindGridCell(float fMin, float fMax, float fVal)
	{
		int cell = (int)(float)(((double)fVal - fMin) / ((double)fMax - fMin) * 2048.0);
		if (cell < 2048)
		{
			return (cell >= 0) ? cell : 0;
		}
		return 2047;
	}

	/// <summary>
	/// Sorts pSortBuffer[iLeft..iRight] in ascending order in place, with both bounds inclusive. It
	/// uses a Hoare-style partition around a pivot chosen from the seed. It requires iLeft &lt;=
	/// iRight, because an empty range makes the modulo below divide by zero.
	/// </summary>
	internal unsafe static void QuickSort(int* pSortBuffer, int iLeft, int iRight, uint uSeed)
	{
		int left = iLeft;
		int right = iRight;
		// Rotates the seed left by its low five bits, then adds the seed and 3. Example: seed 1
		// rotates to 2, and 2 + 1 + 3 gives 6; over indices 0..3 the pivot index is 6 % 4 = 2.
		// When the low bits are 0, C# masks the shift of 32 to 0, so the rotation leaves the seed
		// unchanged.
		uSeed = ((uSeed >> 32 - (int)(uSeed & 31u)) | (uSeed << (int)(uSeed & 31u))) + uSeed + 3u;
		int pivot = pSortBuffer[(int)(uSeed % (uint)(iRight - iLeft + 1)) + iLeft];
		do
		{
			// Values equal to the pivot stop both scans and are swapped, so runs of equal keys
			// still split near the middle.
			while (pSortBuffer[left] < pivot)
			{
				left++;
			}
			while (pSortBuffer[right] > pivot)
			{
				right--;
			}
			// When the indices cross, every element left of left is <= pivot and every element
			// right of right is >= pivot.
			if (left > right)
			{
				break;
			}
			int swap = pSortBuffer[left];
			pSortBuffer[left] = pSortBuffer[right];
			pSortBuffer[right] = swap;
			left++;
			right--;
		}
		while (left <= right);
		// The updated seed is passed down, so each subrange picks its pivot from a new seed value.
		if (iLeft < right)
		{
			QuickSort(pSortBuffer, iLeft, right, uSeed);
		}
		if (left < iRight)
		{
			QuickSort(pSortBuffer, left, iRight, uSeed);
		}
	}

	/// <summary>
	/// For each triangle edge still marked -1, searches all other triangles for the same edge with
	/// opposite winding and links the two triangles. The first three ints of each STriInfo are used
	/// as its neighbor slots, one per edge, and must be -1 beforehand. An edge with no match stays
	/// -1. The search is quadratic in the triangle count.
	/// </summary>
	internal unsafe static void BuildNeighborsSlow(STriInfo* pTriInfos, int* piTriListIn, int iNrTrianglesIn)
	{
		int face = 0;
		if (0 < iNrTrianglesIn)
		{
			STriInfo* triInfo = pTriInfos;
			int firstIndex = 0;
			int* neighbor;
			int edge;
			do
			{
				edge = 0;
				neighbor = (int*)triInfo;
				do
				{
					if (*neighbor == -1)
					{
						int i0 = piTriListIn[firstIndex + edge];
						// Edge k runs from corner k to corner k+1, with corner 2 wrapping back to
						// corner 0.
						int nextEdge = (edge < 2) ? (edge + 1) : 0;
						int i1 = piTriListIn[firstIndex + nextEdge];
						int otherFace = 0;
						int otherFirstIndex = 0;
						int otherEdge = 0;
						bool found = false;
						while (!found && otherFace < iNrTrianglesIn)
						{
							if (otherFace != face)
							{
								otherEdge = 0;
								while (!found && otherEdge < 3)
								{
									int j0 = piTriListIn[otherFirstIndex + otherEdge];
									int otherNextEdge = (otherEdge < 2) ? (otherEdge + 1) : 0;
									// A match needs the reverse direction: the other edge must run
									// from i1 to i0. Example: triangle 0 is (0,1,2) and triangle 1
									// is (2,1,3). Edge 1 of triangle 0 runs from 1 to 2, and edge
									// 0 of triangle 1 runs from 2 to 1, so each triangle gets the
									// other as its neighbor.
									if (i0 == piTriListIn[otherFirstIndex + otherNextEdge] && i1 == j0)
									{
										found = true;
									}
									else
									{
										otherEdge++;
									}
								}
							}
							// otherFirstIndex advances together with otherFace, including past the
							// current face, so it always points at the first index of otherFace.
							if (!found)
							{
								otherFace++;
								otherFirstIndex += 3;
							}
						}
						// Both sides are linked, so the other triangle's edge is skipped when its
						// turn comes.
						if (found)
						{
							*neighbor = otherFace;
							((int*)(pTriInfos + otherFace))[otherEdge] = face;
						}
					}
					edge++;
					neighbor++;
				}
				while (edge < 3);
				face++;
				triInfo++;
				firstIndex += 3;
			}
			while (face < iNrTrianglesIn);
		}
	}

	/// <summary>
	/// Finds which edge of triangle indices[0..2] joins i0_in and i1_in by finding the corner that
	/// is neither of them. It returns that edge's number and its endpoints in the triangle's own
	/// winding. Example: for indices (5,7,9) with i0_in 9 and i1_in 7, corner 0 (5) is not an
	/// input, so the edge is 1, with endpoints 7 then 9.
	/// </summary>
	internal unsafe static void GetEdge(int* i0_out, int* i1_out, int* edgenum_out, int* indices, int i0_in, int i1_in)
	{
		*edgenum_out = -1;
		int first = *indices;
		if (first != i0_in && first != i1_in)
		{
			*edgenum_out = 1;
			*i0_out = indices[1];
			*i1_out = indices[2];
		}
		else
		{
			int second = indices[1];
			// Here corner 0 is an endpoint. If corner 1 is not, the edge is 2, running from corner
			// 2 back to corner 0. Otherwise corners 0 and 1 are both endpoints and the edge is 0.
			if (second != i0_in && second != i1_in)
			{
				*edgenum_out = 2;
				*i0_out = indices[2];
				*i1_out = *indices;
			}
			else
			{
				*edgenum_out = 0;
				*i0_out = *indices;
				*i1_out = indices[1];
			}
		}
	}

	/// <summary>
	/// Wraps a failure raised during cleanup together with the original load failure, so the text
	/// of the thrown exception shows both.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException(ModuleLoadException.Nested, innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Handlers pushed here run when the app domain unloads or the process exits. They run newest
	/// first, because ModuleUninitializer enumerates as a stack.
	/// </summary>
	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal unsafe static Guid FromGuid(_GUID* guid)
	{
		// Copies the 16-byte native GUID layout: a 32-bit field at offset 0, 16-bit fields at
		// offsets 4 and 6, then eight single bytes starting at offset 8.
		return new Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		return __scrt_native_dllmain_reason > 1u;
	}

	[SecuritySafeCritical]
	internal unsafe static int DoNothing(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[SecuritySafeCritical]
	internal static bool IsStartupPending()
	{
		return (cl() && !x) || (cm() && !ae && __scrt_current_native_startup_state == default(__scrt_native_startup_state));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool GetStartupFlag()
	{
		return u;
	}

	internal static void ResetIsInitialized()
	{
		isInitialized = 0;
	}

	internal static void ResetUninitializeStarted()
	{
		uninitializeStarted = 0;
	}

	internal static void ResetDefaultDomainFlag()
	{
		defaultDomainFlag = false;
	}

	internal static void ResetPerProcessProgress()
	{
		perProcessProgress = default(Progress);
	}

	internal static void ResetPerAppDomainProgress()
	{
		perAppDomainProgress = default(Progress);
	}

	internal static void ResetVtableProgress()
	{
		vtableProgress = default(Progress);
	}

	internal static void ResetNativeProgress()
	{
		nativeProgress = default(Progress);
	}

	[SecuritySafeCritical]
	internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* languageSupport)
	{
		// The message is set first. If the next call throws and the failure reaches
		// InitializeLanguageSupport's handler, GetMessage then names this stage.
		SetMessage((e*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		cp();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RegisterUnloadEvents(LanguageSupport* languageSupport)
	{
		SetMessage((e*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		// DomainUnload runs when ModuleUninitializer raises its unload or exit handlers.
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
	}

	[SecurityCritical]
	internal static void ExitAppDomain()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int ExitNative(void* cookie)
	{
		// Always clears x and ae. _cexit runs only when ab is set, and in that case the native
		// startup state is also reset to its default value.
		_exit_callback();
		x = false;
		if (ab)
		{
			_cexit();
			__scrt_current_native_startup_state = default(__scrt_native_startup_state);
			ab = false;
		}
		ae = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// The atomic exchange lets only one caller through, even though both domain unload and
		// process exit can invoke this method.
		if (isInitialized != 0 && Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
		{
			// Only the caller whose decrement of y reaches zero also runs dg, and it does so after
			// the per-domain exit callback.
			bool lastDomain = Interlocked.Decrement(ref y) == 0;
			ExitAppDomain();
			if (lastDomain)
			{
				dg();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void Cleanup(LanguageSupport* languageSupport, Exception innerException)
	{
		// Follows the same steps as DomainUnload but has no run-once guard. Any failure here is
		// rethrown wrapped together with the original load failure.
		try
		{
			bool lastDomain = Interlocked.Decrement(ref y) == 0;
			ExitAppDomain();
			if (lastDomain)
			{
				dg();
			}
		}
		catch (Exception nestedException)
		{
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
	{
		// This must run before any SetMessage or GetMessage on the same storage.
		// DestroyLanguageSupport releases the handle it creates.
		AllocateMessage((e*)languageSupport);
		return languageSupport;
	}

	[SecurityCritical]
	internal unsafe static void DestroyLanguageSupport(LanguageSupport* languageSupport)
	{
		FreeMessage((e*)languageSupport);
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void InitializeLanguageSupport(LanguageSupport* languageSupport)
	{
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetMessage((e*)languageSupport, "The C++ module failed to load.\n");
			// The work sits in the finally of an empty try, so a thread abort cannot separate the
			// increment from setting the flag. Cleanup then runs exactly when y was incremented.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref y);
				incremented = true;
			}
			dd(languageSupport);
		}
		catch (Exception ex)
		{
			if (incremented)
			{
				Cleanup(languageSupport, ex);
			}
			// The message comes from the stage that last called SetMessage, which tells where
			// loading failed.
			ThrowModuleLoadException(GetMessage((e*)languageSupport), ex);
		}
		catch
		{
			if (incremented)
			{
				Cleanup(languageSupport, null);
			}
			ThrowModuleLoadException(GetMessage((e*)languageSupport), null);
		}
	}

	[SecuritySafeCritical]
	internal unsafe static string GetMessage(e* message)
	{
		// Reads the first int at message as a GCHandle value and returns that handle's Target as
		// the string.
		return (string)((GCHandle)(IntPtr)(*(int*)message)).Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static e* SetMessage(e* message, string text)
	{
		// Only the handle's target changes and the stored handle value stays the same, so
		// AllocateMessage must have run first.
		GCHandle handle = (GCHandle)new IntPtr(*(int*)message);
		handle.Target = text;
		return message;
	}

	/// <summary>
	/// Frees the handle and zeroes the stored int. This must be the last message call on that
	/// storage.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeMessage(e* message)
	{
		((GCHandle)(IntPtr)(*(int*)message)).Free();
		*(int*)message = 0;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static e* AllocateMessage(e* message)
	{
		// The handle starts with a null target, so GetMessage returns null until SetMessage runs.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(int*)message = handle.ToInt32();
		return message;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetDomainHandle()
	{
		if (domainObject != null)
		{
			// The result is boxed as ValueType so that the no-domain case can return null.
			return GCHandle.FromIntPtr(new IntPtr(domainObject));
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetDomainObject(object value)
	{
		domainObject = null;
		dt(value);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasDomain()
	{
		return du() != null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AddDomainReference()
	{
		if (!HasDomain())
		{
			// The first reference creates a new domain object and restarts the count at 0, so the
			// count is 1 after this call.
			SetDomainObject(value: new object());
			domainReferenceCount = 0;
		}
		domainReferenceCount++;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void RemoveDomainReference()
	{
		// The reference that brings the count back to zero calls dv.
		if (--domainReferenceCount == 0)
		{
			dv();
		}
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireDomain()
	{
		AddDomainReference();
		// The reference is taken either way. The return value only reports whether a domain exists
		// afterwards.
		return HasDomain();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void ReleaseDomain()
	{
		RemoveDomainReference();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (AcquireDomain())
		{
			// Allocates 128 bytes, recorded below as a capacity of 32 entries of four bytes each.
			IntPtr table = Marshal.AllocHGlobal(128);
			// The begin pointer is stored encoded. The end pointer starts equal to it, which means
			// the list is empty.
			ao = (void**)EncodePointer(table.ToPointer());
			at = ao;
			ap = 32u;
			// Returns 1 only when a domain was acquired. Otherwise it returns 0 and allocates no
			// table.
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		if (AcquireDomain())
		{
			IntPtr table = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (void**)EncodePointer(table.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		// Unlike _initatexit_m, this returns 1 even when AcquireDomain fails and no table is
		// allocated.
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
	{
		// Treats the value's low 32 bits as a method metadata token in this module and returns the
		// resolved method's function pointer.
		return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)(void*)methodToken).GetFunctionPointer()
			.ToPointer();
	}
}
