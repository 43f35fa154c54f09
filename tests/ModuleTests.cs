/*
 * Tests Module1's startup and shutdown through its shared statics: first use initializes it,
 * DomainUnload runs the exit lists, and failing stages surface as typed exceptions. Every test
 * changes those statics, so parallel runs are off for the assembly, and tests that tear the module
 * down call Restart before leaving.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using b;
using fbxsdk_2012_2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
	static string ran;

	/// <summary>
	/// Read in the static constructor when the class is first used, so it shows whether merely
	/// touching Module1 leaves it initialized.
	/// </summary>
	static readonly int initializedOnFirstUse;

	static ModuleTests()
	{
		initializedOnFirstUse = Module1.isInitialized;
	}

	static void FirstAppEntry() { ran += "a" + Module1.domainReferenceCount; }

	static void SecondAppEntry() { ran += "b" + Module1.domainReferenceCount; }

	static void ModuleEntry() { ran += "m" + Module1.domainReferenceCount; }

	static void Throw() { throw new NotSupportedException("clean-up"); }

	/// <summary>
	/// The list's end is kept encoded: decode it, store the encoded entry in that slot, then store
	/// the encoded address one slot further as the new end.
	/// </summary>
	static void Add(ref void** end, delegate*<void> entry)
	{
		void** last = (void**)Module1.DecodePointer(end);
		*last = Module1.EncodePointer(entry);
		end = (void**)Module1.EncodePointer(last + 1);
	}

	/// <summary>
	/// Both flags are cleared before InitializeModule so a torn-down module can be set up again for
	/// later tests.
	/// </summary>
	static void Restart()
	{
		Module1.ResetIsInitialized();
		Module1.ResetUninitializeStarted();
		Module1.InitializeModule();
	}

	[Fact]
	public void FirstUseInitializesTheModule()
	{
		Assert.Equal(1, initializedOnFirstUse);
		Assert.Equal(Progress.Finished, Module1.perAppDomainProgress);
		Assert.True(Module1.ao != null && Module1.__onexitbegin_app_domain != null);
		Assert.Equal(2, Module1.domainReferenceCount);
	}

	// The app domain's list goes first, then the module's; each list releases its domain reference.
	[Fact]
	public void ShutdownRunsTheExitListsOnceLastFirst()
	{
		ran = "";
		Add(ref Module1.at, &ModuleEntry);
		Add(ref Module1.__onexitend_app_domain, &FirstAppEntry);
		Add(ref Module1.__onexitend_app_domain, &SecondAppEntry);
		Module1.DomainUnload(null, EventArgs.Empty);
		Module1.DomainUnload(null, EventArgs.Empty);
		// The app-domain entries run last-added first while two references are held, giving b2
		// then a2. The module list runs after the app list has released one reference, giving m1,
		// and the second unload adds nothing.
		Assert.Equal("b2a2m1", ran);
		Assert.True(Module1.ao == null && Module1.__onexitbegin_app_domain == null);
		Assert.False(Module1.HasDomain());
		Restart();
	}

	[Fact]
	public void AFailingStageEndsInModuleLoadExceptionWithItsMessage()
	{
		// Unloading first and then nulling the singleton makes registration for the unload events
		// fail. The catch in finally restores the singleton and restarts.
		Module1.DomainUnload(null, EventArgs.Empty);
		ModuleUninitializer uninitializer = ModuleUninitializer._ModuleUninitializer;
		ModuleUninitializer._ModuleUninitializer = null;
		try
		{
			ModuleLoadException e = Assert.Throws<ModuleLoadException>(() => Restart());
			Assert.Equal("The C++ module failed to load during registration for the unload events.\n", e.Message);
			Assert.IsType<NullReferenceException>(e.InnerException);
			Assert.False(Module1.HasDomain());
			Assert.Equal(0, Module1.y);
		}
		finally
		{
			ModuleUninitializer._ModuleUninitializer = uninitializer;
			Restart();
		}
	}

	[Fact]
	public void AFailingCleanupKeepsBothExceptions()
	{
		Add(ref Module1.__onexitend_app_domain, &Throw);
		InvalidOperationException primary = new InvalidOperationException("stage");
		// Throw now sits in the app-domain list, so Cleanup fails. The stage error is kept as
		// InnerException and the clean-up error as NestedException.
		ModuleLoadExceptionHandlerException e = Assert.Throws<ModuleLoadExceptionHandlerException>(() => Module1.Cleanup(null, primary));
		Interlocked.Increment(ref Module1.y);
		Assert.Same(primary, e.InnerException);
		Assert.Equal("clean-up", e.NestedException.Message);
		Assert.Contains("stage", e.ToString());
		Assert.Contains("clean-up", e.ToString());
		// Both exceptions must survive a BinaryFormatter round trip.
		MemoryStream stream = new MemoryStream();
		new BinaryFormatter().Serialize(stream, e);
		stream.Position = 0;
		ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)new BinaryFormatter().Deserialize(stream);
		Assert.Equal("stage", copy.InnerException.Message);
		Assert.Equal("clean-up", copy.NestedException.Message);
	}

	[Fact]
	public void ModuleUninitializerRunsHandlersLastFirst()
	{
		// A separate instance, made through the non-public constructor, leaves the shared
		// singleton's handlers untouched.
		ModuleUninitializer uninitializer = (ModuleUninitializer)Activator.CreateInstance(typeof(ModuleUninitializer), true);
		string order = "";
		uninitializer.AddHandler((source, arguments) => order += "1");
		uninitializer.AddHandler((source, arguments) => order += "2");
		typeof(ModuleUninitializer).GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(uninitializer, new object[] { null, EventArgs.Empty });
		Assert.Equal("21", order);
	}

	[Fact]
	public void KFbxDataTypeIsCopiedAndCleared()
	{
		// KFbxDataType is handled as eight bytes here: the copy takes all eight, and Destroy
		// leaves zero.
		long source = 0x0102030405060708L;
		long copy = 0L;
		KFbxDataType.CopyConstruct((KFbxDataType*)&copy, (KFbxDataType*)&source);
		Assert.Equal(source, copy);
		KFbxDataType.Destroy((KFbxDataType*)&copy);
		Assert.Equal(0L, copy);
	}
}
