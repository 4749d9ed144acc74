using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The module's start-up and unload state, as Initialize, Cleanup, DomainUnload and
/// UninitializeProcess use it.
/// </summary>
internal static class CrtImplementationDetails
{
	internal static class Progress
	{
		internal enum State
		{
			Uninit,
			Started,
			Completed
		}
	}

	/// <summary>
	/// The module's data; nothing of it is read.
	/// </summary>
	internal struct ModuleData
	{
	}

	/// <summary>
	/// Start-up's working state: the error message to report, held through a GCHandle.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct LanguageSupport
	{
		internal gcroot errorMessage;
	}
}

/// <summary>
/// A GCHandle kept as a 64-bit integer, as ReleaseHandle and SetErrorMessage read it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct gcroot
{
	internal long handle;
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

internal partial class Module1
{
	internal static __enative_startup_state __native_startup_state;

	// uint.MaxValue: not inside the loader's DLL entry point.
	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	// Whether the per-process part is initialized.
	internal static bool initializedPerProcess;

	// Whether the native part is initialized.
	internal static bool initializedNative;

	// How many AppDomains have initialized the module.
	internal static int initializedDomainCount;

	// Whether the native part was started by this module, so that its unload must end it.
	internal static bool initializedNativeFromCctor;

	/// <summary>
	/// The module's start-up: runs Initialize once per AppDomain, when the module is first used.
	/// </summary>
	static unsafe Module1()
	{
		CrtImplementationDetails.LanguageSupport languageSupport = default(CrtImplementationDetails.LanguageSupport);
		languageSupport.errorMessage.handle = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt64();
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			ReleaseHandle(&languageSupport);
		}
	}

	/// <summary>
	/// Whether the module has per-process state: the global managed objects.
	/// </summary>
	internal static bool HasPerProcess()
	{
		return true;
	}

	/// <summary>
	/// Whether the module has native initializers: it has none, so the native CRT is not started.
	/// </summary>
	internal static bool HasNative()
	{
		return false;
	}

	/// <summary>
	/// Steps the vtable, native, per-process and per-AppDomain states, then registers the unload.
	/// A failure leaves the message of the step it failed in.
	/// </summary>
	internal static unsafe void InitializeStates(CrtImplementationDetails.LanguageSupport* e)
	{
		defaultDomainFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();

		SetErrorMessage((gcroot*)e, "The C++ module failed to load during vtable initialization.\n");
		vtablesState = CrtImplementationDetails.Progress.State.Started;
		vtablesState = CrtImplementationDetails.Progress.State.Completed;

		SetErrorMessage((gcroot*)e, "The C++ module failed to load during native initialization.\n");
		nativeState = CrtImplementationDetails.Progress.State.Started;
		if (HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized)
		{
			__native_startup_state = __enative_startup_state.__initializing;
			__security_init_cookie();
			__native_startup_state = __enative_startup_state.__initialized;
			initializedNativeFromCctor = true;
			initializedNative = true;
		}
		nativeState = CrtImplementationDetails.Progress.State.Completed;

		SetErrorMessage((gcroot*)e, "The C++ module failed to load during process initialization.\n");
		perProcessState = CrtImplementationDetails.Progress.State.Started;
		if (HasPerProcess() && !initializedPerProcess)
		{
			initializedPerProcess = true;
		}
		perProcessState = CrtImplementationDetails.Progress.State.Completed;

		SetErrorMessage((gcroot*)e, "The C++ module failed to load during appdomain initialization.\n");
		perAppDomainState = CrtImplementationDetails.Progress.State.Started;
		perAppDomainState = CrtImplementationDetails.Progress.State.Completed;

		SetErrorMessage((gcroot*)e, "The C++ module failed to load during registration for the unload events.\n");
		RegisterModuleUninitializer(new EventHandler(DomainUnload));
		entered = 1;
	}

	/// <summary>
	/// The process-level teardown, run by the last AppDomain to unload.
	/// </summary>
	internal static unsafe void UninitializeLastDomain()
	{
		UninitializeProcess(null);
	}

	/// <summary>
	/// Runs this AppDomain's exit functions, if it has any.
	/// </summary>
	internal static void _app_exit_callback()
	{
		if (__exit_list_size_app_domain != 0)
		{
			RunAppDomainExitList();
		}
	}

	/// <summary>
	/// Runs the exit list newest first and empties it. Kept apart, and never inlined, since Mono
	/// can't compile a method that reads the list's function pointers.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static unsafe void RunAppDomainExitList()
	{
		delegate*<void>* begin = __onexitbegin_app_domain;
		delegate*<void>* end = __onexitend_app_domain;
		__onexitbegin_app_domain = null;
		__onexitend_app_domain = null;
		__exit_list_size_app_domain = 0;
		while (--end >= begin)
		{
			if (*end != null)
			{
				(*end)();
			}
		}
		Marshal.FreeHGlobal((IntPtr)begin);
	}

	/// <summary>
	/// Ends the per-process state: the global managed objects.
	/// </summary>
	internal static void _exit_callback()
	{
		Timer tmrBlurBehind = GlobalManagedObjects.tmrBlurBehind;
		GlobalManagedObjects.tmrBlurBehind = null;
		tmrBlurBehind?.Dispose();
	}
}
