/*
 * Tracks module startup and teardown: progress states, one-shot flags, the count of initialized
 * AppDomains, and a GC handle that holds the load error message. It also declares Win32 and C
 * runtime imports and holds the managed side of a WPF gadget host. WpfEnsure must succeed before
 * any gadget entry point uses shared state, and every such entry point calls it first. It lazily
 * builds the host table, keyed by native thread id, and the localization table, keyed by LCID, and
 * attaches the resource and assembly resolve handlers once. Initialize raises the domain count
 * before InitializeStates runs, and Cleanup or DomainUnload lowers it again; whichever caller
 * brings it to zero runs the last-domain teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Resources;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Threading;
using Microsoft.Win32;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType pins each of these statics at one address for the life of the
	/// AppDomain, so unmanaged code can hold pointers to them; the Reset methods below return the
	/// Progress states to Uninit.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State vtablesState;

	[FixedAddressValueType]
	internal static bool defaultDomainFlag;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perAppDomainState;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State nativeState;

	/// <summary>
	/// Set to 1 by the first DomainUnload that proceeds; the Interlocked.Exchange there makes
	/// teardown run at most once even though the handler is attached to two events.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitialized;

	/// <summary>
	/// DomainUnload does nothing while this is 0, so teardown is skipped for a module that was
	/// never entered.
	/// </summary>
	[FixedAddressValueType]
	internal static int entered;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perProcessState;

	/// <summary>
	/// Size and bounds of the per-AppDomain list of exit callbacks, kept as pointers to function
	/// pointers.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.ModuleData moduleData;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		// uint.MaxValue means no DllMain reason was recorded, so managed code may run.
		if (__native_dllmain_reason == uint.MaxValue)
		{
			return true;
		}
		// A recorded vcclrit reason also allows managed code, whatever the DllMain reason is.
		if (__native_vcclrit_reason != uint.MaxValue)
		{
			return true;
		}
		// DllMain reasons 1 and 0 are the standard process attach and detach codes; while either
		// is in progress this returns false, because managed code must not run under the loader
		// lock.
		return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
	}

	internal static unsafe int DoNothing(void* cookie)
	{
		// The KeepAlive call changes no state; the method always returns 0, and its void* cookie
		// parameter matches the shape of UninitializeProcess.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// True if the per-process part exists but is not initialized. It is also true if the
		// native part exists, is not initialized and its startup state is still __uninitialized.
		// For example, with a native part that has not yet started and no per-process part, the
		// result is true.
		return (HasPerProcess() && !initializedPerProcess) || (HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	internal static void ResetEntered()
	{
		// Each Reset method puts one flag, counter or Progress state back to its starting value
		// and touches nothing else.
		entered = 0;
	}

	internal static void ResetUninitialized()
	{
		uninitialized = 0;
	}

	internal static void ResetDefaultDomainFlag()
	{
		defaultDomainFlag = false;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = CrtImplementationDetails.Progress.State.Uninit;
	}

	internal static void ResetNativeState()
	{
		nativeState = CrtImplementationDetails.Progress.State.Uninit;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = CrtImplementationDetails.Progress.State.Uninit;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = CrtImplementationDetails.Progress.State.Uninit;
	}

	/// <summary>
	/// Every import here sets SetLastError, so the runtime saves the error code of the call and
	/// Marshal.GetLastWin32Error can read it afterward.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_getFiberPtrId", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// Reports a runtime error identified by the given code and ends the process.
	/// </summary>
	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit([In][MarshalAs(UnmanagedType.I4)] int p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__security_init_cookie", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "Sleep", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep([In][MarshalAs(UnmanagedType.U4)] uint milliseconds);

	/// <summary>
	/// Reports that the module failed to load, with the exception that made it fail.
	/// </summary>
	public static void ThrowModuleLoadException(string message, Exception loadFailureException)
	{
		// Always throws, so no caller continues past a call to it.
		throw new FileLoadException(message, loadFailureException);
	}

	public static void ThrowModuleLoadException(string message)
	{
		throw new FileLoadException(message);
	}

	/// <summary>
	/// Nothing calls it.
	/// </summary>
	public static void dz()
	{
	}

	/// <summary>
	/// Reports a failure while cleaning up after a failed load, together with the failure that
	/// started the clean-up; either may be missing.
	/// </summary>
	public static void ThrowNestedModuleLoadException(Exception e, Exception innerException)
	{
		// An empty list is still thrown when both arguments are null. Cleanup passes the load
		// failure first and the clean-up failure second, so the AggregateException lists them in
		// that order.
		List<Exception> exceptions = new List<Exception>();
		if (e != null)
		{
			exceptions.Add(e);
		}
		if (innerException != null)
		{
			exceptions.Add(innerException);
		}
		throw new AggregateException("A nested exception occurred after the primary exception that caused the module to fail to load.", exceptions);
	}

	/// <summary>
	/// Registers the handler that tears the module down when the AppDomain unloads or the
	/// process exits.
	/// </summary>
	public static void RegisterModuleUninitializer(EventHandler exitHandler)
	{
		// The same handler is attached to both events and can be called twice; DomainUnload's
		// Exchange on uninitialized keeps the second call from acting.
		AppDomain.CurrentDomain.DomainUnload += exitHandler;
		AppDomain.CurrentDomain.ProcessExit += exitHandler;
	}

	[DllImport("api-ms-win-crt-runtime-l1-1-0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_cexit", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_encode_pointer", SetLastError = true)]
	public static extern unsafe void* _encode_pointer(void* ptr);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_decode_pointer", SetLastError = true)]
	public static extern unsafe void* _decode_pointer(void* ptr);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_encoded_null", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _encoded_null();

	[DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* __formal);

	/// <summary>
	/// A key opened with RegOpenKeyExW is written through phkResult and is released with
	/// RegCloseKey.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("advapi32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "RegCloseKey", SetLastError = true)]
	public static extern unsafe int RegCloseKey(HKEY__* hKey);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("advapi32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "RegOpenKeyExW", SetLastError = true)]
	public static extern unsafe int RegOpenKeyExW(HKEY__* hKey, char* lpSubKey, uint ulOptions, uint samDesired, HKEY__** phkResult);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void delete(void* __ptr);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("advapi32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "RegQueryValueExW", SetLastError = true)]
	public static extern unsafe int RegQueryValueExW(HKEY__* hKey, char* lpValueName, uint* lpReserved, uint* lpType, byte* lpData, uint* lpcbData);

	/// <summary>
	/// Same export as malloc below; a null return means the allocation failed.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* @new(ulong size);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetCurrentThreadId", SetLastError = true)]
	public static extern uint GetCurrentThreadId();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetWindowRect", SetLastError = true)]
	public static extern unsafe int GetWindowRect(HWND__* hWnd, tagRECT* lpRect);

	/// <summary>
	/// Returns a LANGID; GetLCID uses it directly as an LCID, which matches for the default sort
	/// order.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetUserDefaultUILanguage", SetLastError = true)]
	public static extern ushort GetUserDefaultUILanguage();

	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SetForegroundWindow", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetForegroundWindow(HWND__* hWnd);

	/// <summary>
	/// LockResource works on the handle from LoadResource, which in turn needs the HRSRC from
	/// FindResourceW or FindResourceExW; SizeofResource gives the byte length of the same resource.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LockResource", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* LockResource(void* hResData);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "ShellAboutW", SetLastError = true)]
	public static extern unsafe int ShellAboutW(HWND__* hWnd, char* szApp, char* szOtherStuff, HICON__* hIcon);

	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FindWindowW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HWND__* FindWindowW(char* lpWindowName, char* lpClassName);

	[DllImport("gdi32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "DeleteObject", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int DeleteObject(void* _00ho);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LoadIconW", SetLastError = true)]
	public static extern unsafe HICON__* LoadIconW(HINSTANCE__* hInstance, char* lpIconName);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SizeofResource", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SizeofResource(HINSTANCE__* hModule, HRSRC__* hResInfo);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LoadLibraryW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HINSTANCE__* LoadLibraryW(char* lpLibFileName);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GlobalAlloc", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* GlobalAlloc(uint uFlags, ulong dwBytes);

	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SetWindowPos", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetWindowPos(HWND__* hWnd, HWND__* hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetModuleHandleW", SetLastError = true)]
	public static extern unsafe HINSTANCE__* GetModuleHandleW(char* lpModuleName);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "ShowWindow", SetLastError = true)]
	public static extern unsafe int ShowWindow(HWND__* hWnd, int nCmdShow);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LoadResource", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* LoadResource(HINSTANCE__* hModule, HRSRC__* hResInfo);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FindResourceW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HRSRC__* FindResourceW(HINSTANCE__* hModule, char* lpName, char* lpType);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SendMessageW", SetLastError = true)]
	public static extern unsafe long SendMessageW(HWND__* hWnd, uint Msg, ulong wParam, long lParam);

	/// <summary>
	/// Same as FindResourceW, but it takes a language id, so one language of a resource can be
	/// picked.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FindResourceExW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HRSRC__* FindResourceExW(HINSTANCE__* hModule, char* lpName, char* lpType, ushort wLanguage);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FreeResource", SetLastError = true)]
	public static extern unsafe int FreeResource(void* hResData);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "CloseHandle", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CloseHandle(void* hObject);

	/// <summary>
	/// pszPath receives the full path and must have room for MAX_PATH characters.
	/// </summary>
	[DllImport("shell32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SHGetFolderPathAndSubDirW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SHGetFolderPathAndSubDirW(HWND__* hwnd, int csidl, void* hToken, uint dwFlags, char* pszSubDir, char* pszPath);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("shlwapi.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "PathAppendW", SetLastError = true)]
	public static extern unsafe int PathAppendW(char* pszPath, char* pszMore);

	/// <summary>
	/// Passing -1 for cchMultiByte converts up to the terminating null; passing 0 for cchWideChar
	/// returns the needed buffer size in characters without writing.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "MultiByteToWideChar", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int MultiByteToWideChar(uint CodePage, uint dwFlags, sbyte* lpMultiByteStr, int cchMultiByte, char* lpWideCharStr, int cchWideChar);

	/// <summary>
	/// Failure is reported as INVALID_HANDLE_VALUE rather than null, with details in the saved last
	/// error.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "CreateFileW", SetLastError = true)]
	public static extern unsafe void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "ReadFile", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "atoi", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int atoi(sbyte* str);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(ulong cb);

	/// <summary>
	/// The position is split into low and high parts; INVALID_SET_FILE_POINTER together with a
	/// nonzero last error marks failure.
	/// </summary>
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "SetFilePointer", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint SetFilePointer(void* hFile, int lDistanceToMove, int* lpDistanceToMoveHigh, uint dwMoveMethod);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "FindFirstFileW", SetLastError = true)]
	public static extern unsafe void* FindFirstFileW(char* lpFileName, _WIN32_FIND_DATAW* lpFindFileData);

	/// <summary>
	/// numberOfElements is the capacity of strDest in characters, counting what it already holds
	/// and the terminating null.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "wcscat_s", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int wcscat_s(char* strDest, ulong numberOfElements, char* strSource);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "LoadLibraryA", SetLastError = true)]
	public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* lpLibFileName);

	[DllImport("user32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "MessageBoxW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int MessageBoxW(HWND__* hWnd, char* lpText, char* lpCaption, uint uType);

	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "CreateFileMappingW", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateFileMappingW(void* hFile, _SECURITY_ATTRIBUTES* lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, char* lpName);

	/// <summary>
	/// Through P/Invoke this reads whatever the last error is at the moment it runs, which may no
	/// longer be the value left by an earlier import.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi, EntryPoint = "GetLastError", SetLastError = true)]
	public static extern uint GetLastError();

	internal static void RunAppExitCallback()
	{
		// Runs the per-AppDomain exit callbacks; both Cleanup and DomainUnload call it before any
		// last-domain teardown.
		_app_exit_callback();
	}

	/// <summary>
	/// Order matters: exit callbacks run first, and only then is the CRT shut down through _cexit.
	/// The initializedNativeFromCctor flag makes the _cexit call happen once. Afterwards the
	/// startup state goes back to uninitialized so a later load can start over.
	/// </summary>
	internal static unsafe int UninitializeProcess(void* cookie)
	{
		_exit_callback();
		// Cleared before _cexit, so NeedsInitialization reports the per-process part as needed
		// again even if the rest of teardown throws.
		initializedPerProcess = false;
		if (initializedNativeFromCctor)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			initializedNativeFromCctor = false;
		}
		// Cleared on both paths, including when the CRT was not started from the static
		// constructor and _cexit was skipped.
		initializedNative = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Exchange stores 1 and returns the old value, so only the first caller after the module
		// was entered gets 0 and goes on.
		if (entered != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
		{
			// With two initialized domains the count goes from 2 to 1 on the first unload, which
			// gives false, and from 1 to 0 on the second, which gives true; only that last one
			// runs the process-wide teardown.
			bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
			_app_exit_callback();
			if (lastDomain)
			{
				UninitializeLastDomain();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Cleanup(CrtImplementationDetails.LanguageSupport* e, Exception innerException)
	{
		try
		{
			// Undoes the increment made in Initialize, so a failed load leaves the domain count as
			// it was before the attempt.
			bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				UninitializeLastDomain();
			}
		}
		catch (Exception ex)
		{
			// A failure during clean-up is reported together with the load failure that started
			// it, and nothing returns normally from this path.
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			// The bare catch takes thrown objects that are not Exception; only the original load
			// failure is reported then.
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void Initialize(CrtImplementationDetails.LanguageSupport* e)
	{
		// Records whether the domain count was raised, so only a raised count is lowered again by
		// Cleanup.
		bool incremented = false;
		// Starts a constrained execution region so the finally block below is prepared ahead of
		// time and is not cut short by a thread abort.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// The message is stored before any initialization step runs, so a failure anywhere in
			// InitializeStates has text to report through ThrowModuleLoadException.
			SetErrorMessage((gcroot*)e, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// Done in the finally of an empty try so the increment and setting the flag cannot
				// be separated by an asynchronous abort.
				Interlocked.Increment(ref initializedDomainCount);
				incremented = true;
			}
			// Runs only after the count is raised, which is why every failure from here on needs
			// Cleanup.
			InitializeStates(e);
		}
		catch (Exception ex)
		{
			if (incremented)
			{
				Cleanup(e, ex);
			}
			// The message is read back from the handle, so the text reported is whatever the last
			// SetErrorMessage stored, not always the default set above.
			ThrowModuleLoadException(GetErrorMessage((gcroot*)e), ex);
		}
		catch
		{
			if (incremented)
			{
				Cleanup(e, null);
			}
			// Thrown objects that are not Exception are reported with the stored message and no
			// inner exception.
			ThrowModuleLoadException(GetErrorMessage((gcroot*)e), null);
		}
	}

	internal static unsafe void ReleaseHandle(CrtImplementationDetails.LanguageSupport* e)
	{
		// The first eight bytes at e hold a GCHandle stored as an IntPtr.
		IntPtr handle = new IntPtr(*(long*)e);
		GCHandle gcHandle = (GCHandle)handle;
		// Frees the handle and then zeroes the slot. SetErrorMessage and GetErrorMessage must not
		// be used on e after this, because they would turn a zero IntPtr back into a GCHandle.
		gcHandle.Free();
		*(long*)e = 0L;
	}

	[DebuggerStepThrough]
	internal static unsafe gcroot* SetErrorMessage(gcroot* e, string str)
	{
		// Reads the same GCHandle slot as ReleaseHandle; the handle must still be allocated.
		IntPtr handle = new IntPtr(*(long*)e);
		GCHandle gcHandle = (GCHandle)handle;
		// Replaces the handle's target. The same pointer is returned, so a call can be used as a
		// value.
		gcHandle.Target = str;
		return e;
	}

	internal static unsafe string GetErrorMessage(gcroot* e)
	{
		IntPtr handle = new IntPtr(*(long*)e);
		GCHandle gcHandle = (GCHandle)handle;
		// A null target gives null. A target that is not a string makes the cast throw
		// InvalidCastException.
		return (string)gcHandle.Target;
	}

	internal static void SetupLocalization()
	{
		// A fresh dictionary replaces any earlier one, so calling this twice does not hit
		// duplicate-key errors from Add. Ids 1 to 5 are titles and error texts, where {0} and {1}
		// are string.Format placeholders. Ids 30 to 39 and 60 to 67 are item labels, and & marks
		// the access-key letter.
		LocalizedResources.data = new Dictionary<int, Dictionary<uint, string>>();
		Dictionary<uint, string> value = new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Visit www.bratador.example for more information and support." },
			{ 3u, "An error has occurred in Windows Sidebar Styler" },
			{ 4u, "An error has occurred in the \"{0}\" gadget" },
			{ 5u, "The content type for the \"{0}\" gadget is not supported: \"{1}\"." },
			{ 30u, "Bring Gadgets to Front" },
			{ 31u, "Add Gadgets..." },
			{ 32u, "Attach to Sidebar" },
			{ 33u, "Move" },
			{ 34u, "Always on Top" },
			{ 35u, "Opacity" },
			{ 36u, "{0}%" },
			{ 37u, "Options" },
			{ 38u, "Close Gadget" },
			{ 39u, "Blur" },
			{ 60u, "&About Windows Sidebar Styler" },
			{ 61u, "&Help" },
			{ 62u, "&Resizable Sidebar" },
			{ 63u, "Windows Presentation Foundation &Gadgets" },
			{ 64u, "Custom &Styles" },
			{ 65u, "&Extensions" },
			{ 66u, "&Lock" },
			{ 67u, "U&nlock" }
		};
		// en-US has LCID 1033. The same table is kept as defaultData, which GetLocString falls
		// back to for any language or id not found.
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("en-US").LCID, value);
		LocalizedResources.defaultData = value;
		// Add throws ArgumentException if two tags resolve to the same LCID; each tag here is
		// distinct.
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("bg-BG").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Авторско право © 2006-2007 Pellevia Torlenix. Посетете www.bratador.example за повече информация." },
			{ 3u, "Получи се грешка в Windows Sidebar Styler" },
			{ 4u, "Получи се грешка в притурката \"{0}\"" },
			{ 5u, "Притурката \"{0}\" има съдържание, чийто тип не е поддържан: \"{1}\"." },
			{ 30u, "Покажи всички притурки" },
			{ 31u, "Добави притурки..." },
			{ 32u, "Прикачи към страничната лента" },
			{ 33u, "Премести" },
			{ 34u, "Винаги най-отпред" },
			{ 35u, "Непрозрачност" },
			{ 36u, "{0}%" },
			{ 37u, "Настройки" },
			{ 38u, "Затвори притурката" },
			{ 39u, "Размиване" },
			{ 60u, "&За Windows Sidebar Styler" },
			{ 61u, "&Помощ" },
			{ 62u, "Преораз&меряема странична лента" },
			{ 63u, "П&ритурки на Windows Presentation Foundation" },
			{ 64u, "&Стилове" },
			{ 65u, "&Разширения" },
			{ 66u, "За&ключи" },
			{ 67u, "Отк&лючи" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("pt-PT").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Visite www.bratador.example para mais informações e suporte." },
			{ 3u, "Ocurreu um erro com o Windows Sidebar Styler" },
			{ 4u, "Ocurreu um erro no gadget \"{0}\"" },
			{ 5u, "O tipo de conteúdo para o gadget \"{0}\" não é suportado: \"{1}\"." },
			{ 30u, "Mostrar os gadgets" },
			{ 31u, "Adicionar gadgets..." },
			{ 32u, "Colocar na Sidebar" },
			{ 33u, "Mover" },
			{ 34u, "Sempre visivel" },
			{ 35u, "Opacidade" },
			{ 36u, "{0}%" },
			{ 37u, "Opções" },
			{ 38u, "Fechar gadget" },
			{ 39u, "Desfoque" },
			{ 60u, "A&cerca do Windows Sidebar Styler" },
			{ 61u, "&Ajuda" },
			{ 62u, "Sidebar com &tamanho dinâmico" },
			{ 63u, "&Gadgets em Windows Presentation Foundation" },
			{ 64u, "Estilos &personalizados" },
			{ 65u, "&Extensões" },
			{ 66u, "&Bloquear" },
			{ 67u, "&Desbloquear" }
		});
		// pt-BR and pt-PT have different LCIDs. Lookups match the LCID exactly, so each variant
		// needs its own table, and other Portuguese variants fall back to English.
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("pt-BR").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Visite www.bratador.example para mais informação e suporte." },
			{ 3u, "Um erro ocorreu no Windows Sidebar Styler" },
			{ 4u, "Um erro ocorreu na Gadget \"{0}\"" },
			{ 5u, "O tipo de conteúdo para a Gadget \"{0}\" não é suportado: \"{1}\"." },
			{ 30u, "Trazer as Gadgets para a frente" },
			{ 31u, "Adicionar Gadgets..." },
			{ 32u, "Anexar à Barra Lateral do Windows" },
			{ 33u, "Mover" },
			{ 34u, "Sempre no Topo" },
			{ 35u, "Opacidade" },
			{ 36u, "{0}%" },
			{ 37u, "Opções" },
			{ 38u, "Fechar Gadget" },
			{ 39u, "Embaçamento" },
			{ 60u, "&Sobre o Windows Sidebar Styler" },
			{ 61u, "&Ajuda" },
			{ 62u, "Sidebar &Redimensionável" },
			{ 63u, "&Gadgets em Windows Presentation Foundation" },
			{ 64u, "&Estilos Customizados" },
			{ 65u, "&Extensões" },
			{ 66u, "&Bloquear" },
			{ 67u, "Des&bloquear" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("pl-PL").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Odwiedź www.bratador.example żeby uzyskać więcej informacji." },
			{ 3u, "Wystąpił błąd w Sidebar Styler" },
			{ 4u, "Wystąpił błąd w Gadżecie \"{0}\"" },
			{ 5u, "Typ zawartości dla gadżetu \"{0}\" nie jest wspierany: \"{1}\"." },
			{ 30u, "Przenieś gadżety na wierzch" },
			{ 31u, "Dodaj Gadżety..." },
			{ 32u, "Przypnij do Sidebara" },
			{ 33u, "Przenieś" },
			{ 34u, "Zawsze na górze" },
			{ 35u, "Widoczność" },
			{ 36u, "{0}%" },
			{ 37u, "Opcje" },
			{ 38u, "Zamknij Gadżet" },
			{ 39u, "Rozmycie" },
			{ 60u, "&O Windows Sidebar Styler" },
			{ 61u, "&Pomoc" },
			{ 62u, "&Zmienny rozmiar Sidebara" },
			{ 63u, "&Gadżety Windows Presentation Foundation" },
			{ 64u, "Własny &styl" },
			{ 65u, "&Dodatki" },
			{ 66u, "Za&blokuj" },
			{ 67u, "O&dblokuj" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("de-DE").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Besuchen Sie www.bratador.example für mehr Informationen." },
			{ 3u, "Ein Fehler in Windows Sidebar Styler ist aufgetreten" },
			{ 4u, "In dem \"{0}\" gadget ist ein Fehler aufgetreten" },
			{ 5u, "Der inhalt des \"{0}\" Gadget is nicht unterstützt: \"{1}\"" },
			{ 30u, "Minianwendungen im Vordergrund anzeigen" },
			{ 31u, "Minianwendungen hinzufügen" },
			{ 32u, "And die Sidebar andocken" },
			{ 33u, "Verschieben" },
			{ 34u, "Immer im Vordergrund" },
			{ 35u, "Transparenz" },
			{ 36u, "{0}%" },
			{ 37u, "Optionen" },
			{ 38u, "Minianwendung schließen" },
			{ 39u, "Blur" },
			{ 60u, "Über &Windows Sidebar Styler" },
			{ 61u, "&Hilfe" },
			{ 62u, "&Größenverstellbare Sidebar" },
			{ 63u, "Windows &Presentation Foundation Minianwendungen" },
			{ 64u, "Eigene &Styles" },
			{ 65u, "&Erweiterungen" },
			{ 66u, "&Lock" },
			{ 67u, "U&nlock" }
		});
		// Only es-HN is registered. A user whose LCID is that of es-ES or es-MX gets the en-US
		// text, because there is no match by language alone.
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("es-HN").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Visite www.bratador.example por mas información y apoyo." },
			{ 3u, "Un error ha ocurrido en Windows Sidebar Styler" },
			{ 4u, "Un error ha ocurrido en el \"{0}\" gadget" },
			{ 5u, "The tipo de contenido para el \"{0}\" gadget no es apoyado: \"{1}\"." },
			{ 30u, "Traer Gadgets a Frente" },
			{ 31u, "Agregar Gadgets..." },
			{ 32u, "Fijár a Sidebar" },
			{ 33u, "Mover" },
			{ 34u, "Siempre Encima" },
			{ 35u, "Opacidad" },
			{ 36u, "{0}%" },
			{ 37u, "Opciones" },
			{ 38u, "Cerrar Gadget" },
			{ 39u, "Blur" },
			{ 60u, "&Acerca de Windows Sidebar Styler" },
			{ 61u, "A&yuda" },
			{ 62u, "Sidebar con Tamaño &Dinámico" },
			{ 63u, "Windows Presentation Foundation &Gadgets" },
			{ 64u, "E&stilos Personales" },
			{ 65u, "&Extensiones" },
			{ 66u, "&Trancar" },
			{ 67u, "A&brir" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("fr-FR").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Styler Volet Windows" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Visitez www.bratador,example pour plus d'information et support." },
			{ 3u, "Une erreur est survenue dans Styler Volet Windows" },
			{ 4u, "Une erreur est survenue dans le gadget {0}" },
			{ 5u, "Le type de contenu pour le gadget {0} n'est pas supporté: \"{1}\"" },
			{ 30u, "Mettre les Gadgets au premier plan" },
			{ 31u, "Ajouter des gadgets..." },
			{ 32u, "Ancrer dans le Volet" },
			{ 33u, "Déplacer" },
			{ 34u, "Toujours au-dessus" },
			{ 35u, "Opacité" },
			{ 36u, "{0}%" },
			{ 37u, "Options" },
			{ 38u, "Fermer le Gadget" },
			{ 39u, "Estomper" },
			{ 60u, "&A propose de Styler Volet Windows" },
			{ 61u, "A&ide" },
			{ 62u, "&Volet Extensible" },
			{ 63u, "&Gadgets Windows Presentation Foundation" },
			{ 64u, "&Styles individuels" },
			{ 65u, "&Extensions" },
			{ 66u, "&Bloquer" },
			{ 67u, "&Debloquer" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("ru-RU").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Pellevia Torlenix. За поддержкой обращайтесь к www.bratador.example." },
			{ 3u, "Произошла ошибка в Windows Sidebar Styler" },
			{ 4u, "Произошла ошибка в \"{0}\" гаджете" },
			{ 5u, "Тип данных для \"{0}\" гаджета не поддерживается: \"{1}\"." },
			{ 30u, "Отобразить гаджеты" },
			{ 31u, "Добавить гаджеты..." },
			{ 32u, "Прикрепить к Sidebar" },
			{ 33u, "Переместить" },
			{ 34u, "Поверх всех окон" },
			{ 35u, "Непрозрачность" },
			{ 36u, "{0}%" },
			{ 37u, "Настройки" },
			{ 38u, "Закрыть гаджет" },
			{ 39u, "Размытие" },
			{ 60u, "&О Windows Sidebar Styler" },
			{ 61u, "&Помощь" },
			{ 62u, "&Изменяемая Sidebar" },
			{ 63u, "&Гаджеты Windows Presentation Foundation" },
			{ 64u, "&Стиля" },
			{ 65u, "&Расширения" },
			{ 66u, "&Заблокировать" },
			{ 67u, "Раз&блокировать" }
		});
		// This table has no id 39, so GetLocString(39) under el-GR falls back to the en-US entry,
		// "Blur".
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("el-GR").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Διαμορφωτής Πλευρικής Εργαλειοθήκης των Windows" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Επισκεπτείτε τό www.bratador.example γιά περισσότερες πληροφορίες καί υποστήριξη " },
			{ 3u, "Ένα λάθος έχει εμφανιστεί στόν  Διαμορφωτή Πλευρικής Εργαλειοθήκης των Windows." },
			{ 4u, "Ένα λάθος έχει εμφανιστεί στή\"{0}\"Μικροεφαρμογή" },
			{ 5u, "Ο τύπος περιεχομένου για τη  \"{0}\"Μικροεφαρμογή δεν υποστηρίζεται: \"{1}\"." },
			{ 30u, "Φέρετε τίς Μικροεφαρμογές Μπροστά" },
			{ 31u, "Προσθήκη Μικροεφαρμογών" },
			{ 32u, "Συνδεθείτε με την  Πλευρική Εργαλειοθήκη" },
			{ 33u, "Μετακίνηση" },
			{ 34u, "Πάντα στήν Κορυφή" },
			{ 35u, "Αδιαφάνεια" },
			{ 36u, "{0}%" },
			{ 37u, "Επιλογές" },
			{ 38u, "Κλείσιμο Μικροεφαρμογής" },
			{ 60u, "&Περί Διαμορφωτή Πλευρικής Εργαλειοθήκης των Windows" },
			{ 61u, "&Βοήθεια" },
			{ 62u, "&Διαμορφούμενου μεγέθους Πλευρική Εργαλειοθήκη" },
			{ 63u, "Windows Presentation Foundation &Μικροεφαρμογές" },
			{ 64u, "Συνήθεια &Μορφές" },
			{ 65u, "&Επεκτάσεις" },
			{ 66u, "&Κλείδωμα" },
			{ 67u, "Ξε&κλείδωμα" }
		});
		LocalizedResources.data.Add(CultureInfo.GetCultureInfoByIetfLanguageTag("nl-NL").LCID, new Dictionary<uint, string>
		{
			{ 1u, "Windows Sidebar Styler" },
			{ 2u, "Copyright © 2006-2007 Calvazo Talmevio. Bezoek www.bratador.example voor meer informatie." },
			{ 3u, "Er heeft zich een fout voorgedaan in Windows Sidebar Styler" },
			{ 4u, "Er heeft zich een fout voorgedaan in de \"{0}\"-gadget" },
			{ 5u, "De inhoudstype voor de \"{0}\"-gadget is niet ondersteund: \"{1}\"." },
			{ 30u, "Gadgets op voorgrond weergeven" },
			{ 31u, "Gadgets" },
			{ 32u, "Aan Sidebar vastmaken" },
			{ 33u, "Verplaatsen" },
			{ 34u, "Altijd op voorgrond weergeven" },
			{ 35u, "Doorzichtigheid" },
			{ 36u, "{0}%" },
			{ 37u, "Opties" },
			{ 38u, "Gadget Sluiten" },
			{ 39u, "Vervagen" },
			{ 60u, "&Info" },
			{ 61u, "&Help" },
			{ 62u, "&Grootte van Sidebar aanpassen" },
			{ 63u, "Windows Presentation Foundation &Gadgets" },
			{ 64u, "Aangepaste &Stijlen" },
			{ 65u, "&Extensies" },
			{ 66u, "&Versleutelen" },
			{ 67u, "&Openen" }
		});
	}

	internal static Assembly ResolveResource(object sender, ResolveEventArgs args)
	{
		// Replace removes every occurrence of "unlocalizable.", not only a leading one.
		string name = args.Name.Replace("unlocalizable.", "");
		string[] parts = name.Split('.');
		int count = parts.Length;
		// The last two dot-separated parts are split off and everything before them is the
		// assembly name. For example, "MyLib.g.en-US.resources" gives "MyLib.g", "en-US" and
		// "resources".
		int setIndex = count - 2;
		// count - setIndex is always 2, so this array always has three entries: name,
		// second-to-last part and last part.
		string[] split = new string[count - setIndex + 1];
		split[0] = string.Join(".", parts, 0, setIndex);
		split[1] = parts[setIndex];
		split[2] = parts[count - 1];
		// A trailing ".g" is cut, so the "MyLib.g" above becomes "MyLib" before it is matched
		// against loaded assemblies.
		if (split[0].EndsWith(".g"))
		{
			split[0] = split[0].Substring(0, split[0].Length - 2);
		}
		Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
		for (int i = 0; i < assemblies.Length; i++)
		{
			Assembly assembly = assemblies[i];
			AssemblyName assemblyName = assembly.GetName();
			// Names are compared without regard to case, and the first loaded assembly that
			// matches is used.
			if (string.Compare(assemblyName.Name, split[0], ignoreCase: true) != 0)
			{
				continue;
			}
			try
			{
				CultureInfo cultureInfo = CultureInfo.GetCultureInfoByIetfLanguageTag("en-US");
				try
				{
					// If the assembly declares a neutral resources language, its culture replaces
					// en-US. Any failure while reading it leaves en-US in place.
					NeutralResourcesLanguageAttribute[] neutralLanguages = (NeutralResourcesLanguageAttribute[])assembly.GetCustomAttributes(typeof(NeutralResourcesLanguageAttribute), inherit: false);
					if (neutralLanguages.Length != 0)
					{
						cultureInfo = CultureInfo.GetCultureInfoByIetfLanguageTag(neutralLanguages[0].CultureName);
					}
				}
				catch (Exception)
				{
				}
				// Asks for the satellite of that culture at the matching assembly's own version.
				return assembly.GetSatelliteAssembly(cultureInfo, assemblyName.Version);
			}
			catch (Exception)
			{
				// If the satellite cannot be loaded, the matching assembly itself is returned as
				// the resource source.
				return assembly;
			}
		}
		// Reached only when no loaded assembly has the requested name. A null return lets the
		// resource lookup go on as it would without this handler.
		return null;
	}

	internal static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
	{
		// Gadgets are keyed by the native thread id. A request from a thread that hosts no gadget
		// falls through to null and normal resolution.
		uint currentThreadId = GetCurrentThreadId();
		if (HostedGadgets.list.ContainsKey(currentThreadId))
		{
			WpfGadgetSourceInfo package = HostedGadgets.list[currentThreadId].Package;
			AssemblyName assemblyName = new AssemblyName(args.Name);
			// The request's culture, if it names one, is tried before the current UI culture, the
			// current culture, en-US, en and the package root.
			string path = WpfMapFilePath(package.Source, assemblyName.Name + ".dll", assemblyName.CultureInfo?.IetfLanguageTag);
			// WpfMapFilePath returns its last tried path even when none exists, so existence is
			// checked again here. For example, a request for "Charts" with culture fr-FR first
			// tries Source\fr-FR\Charts.dll.
			if (File.Exists(path))
			{
				// LoadFile loads from this exact path, so a gadget's private assemblies are found
				// in its package folders.
				return Assembly.LoadFile(path);
			}
		}
		return null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool WpfEnsure()
	{
		try
		{
			// Each piece of shared state is created only when missing, so repeated calls from
			// every entry point are cheap.
			if (HostedGadgets.list == null)
			{
				HostedGadgets.list = new Dictionary<uint, WpfGadgetHost>();
			}
			if (LocalizedResources.data == null)
			{
				SetupLocalization();
			}
			// A static flag keeps the handlers from being attached twice, which would make each
			// resolve run twice.
			if (!g_fAppDomainSetup)
			{
				AppDomain currentDomain = AppDomain.CurrentDomain;
				currentDomain.ResourceResolve += ResolveResource;
				currentDomain.AssemblyResolve += ResolveAssembly;
				g_fAppDomainSetup = true;
			}
			return true;
		}
		catch (Exception)
		{
		}
		// Any exception during setup gives false, and callers then treat the host as unavailable.
		return false;
	}

	internal static int GetLCID()
	{
		// The user's UI language is the default when no override is stored.
		int result = GetUserDefaultUILanguage();
		try
		{
			// The stored value is an IETF tag such as "de-DE", which gives LCID 1031. "-" is
			// returned when the value is absent. If the key itself is absent, GetValue returns
			// null, the conversion throws, and the catch keeps the UI language.
			string tag = (string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Calvazo Talmevio\\Windows Sidebar Styler", "LCID", "-");
			if (tag != "-")
			{
				result = CultureInfo.GetCultureInfoByIetfLanguageTag(tag).LCID;
			}
			return result;
		}
		catch (Exception)
		{
		}
		return result;
	}

	internal static string GetLocString(uint dwId)
	{
		// Returns an empty string when setup fails or when the table was never built.
		if (WpfEnsure() && LocalizedResources.data != null)
		{
			int lcid = GetLCID();
			// With de-DE, id 33 gives "Verschieben". An LCID with no table, or a missing id, goes
			// on to the en-US defaults.
			if (LocalizedResources.data.ContainsKey(lcid) && LocalizedResources.data[lcid].ContainsKey(dwId))
			{
				return LocalizedResources.data[lcid][dwId];
			}
			if (LocalizedResources.defaultData != null)
			{
				if (LocalizedResources.defaultData.ContainsKey(dwId))
				{
					return LocalizedResources.defaultData[dwId];
				}
				// An id found in neither table, such as 99, gives an empty string rather than
				// null.
				return "";
			}
		}
		return "";
	}

	internal static string WpfGetSettingsFile()
	{
		// Only builds the path under the user's local application data folder; the file is not
		// created or checked.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows Sidebar\\WpfExtSettings.xml");
	}

	internal static string WpfMapFilePath(string dir, string path, string lcid)
	{
		// Fixed fallbacks are tried in order. The final empty entry makes Path.Combine use dir
		// itself, so the package root is the last place looked.
		string[] fallbacks = new string[5]
		{
			CultureInfo.CurrentUICulture.IetfLanguageTag,
			CultureInfo.CurrentCulture.IetfLanguageTag,
			"en-US",
			"en",
			""
		};
		string text = null;
		// offset is 1 only when a culture was requested, which shifts the fixed candidates one
		// slot down.
		int offset = (!string.IsNullOrEmpty(lcid) ? 1 : 0);
		// With a culture such as "fr-FR" there are six candidates, the given culture first;
		// without one there are five.
		string[] candidates = new string[offset + fallbacks.Length];
		if (offset > 0)
		{
			candidates[0] = lcid;
		}
		for (int i = 0; i < fallbacks.Length; i++)
		{
			candidates[offset + i] = fallbacks[i];
		}
		for (int j = 0; j < candidates.Length; j++)
		{
			text = Path.Combine(dir, candidates[j]);
			text = Path.Combine(text, path);
			// Stops at the first candidate that exists as a file or a folder. If none does, text
			// holds the package-root path, which may not exist.
			if (File.Exists(text) || Directory.Exists(text))
			{
				break;
			}
		}
		return text;
	}

	internal static int WpfShowHelp()
	{
		try
		{
			// Opens the help address through the shell's default handler; failure is ignored and 1
			// is returned anyway.
			Process.Start("http://www.bratador.example/code/styler/help/");
		}
		catch (Exception)
		{
		}
		return 1;
	}

	internal static void WpfNotifyThemeChange()
	{
		if (WpfEnsure())
		{
			// Styles are reloaded before any host is notified, so each host sees the new parts.
			LoadStyleParts();
			foreach (WpfGadgetHost current in HostedGadgets.list.Values)
			{
				// Invoke is synchronous: each gadget's own UI thread handles the change at Render
				// priority, one after another, and this call returns only when all are done.
				current.Dispatcher.Invoke(DispatcherPriority.Render, new EventHandler(current.OnNotifyThemeChanged), null, null);
			}
		}
	}

	internal static int WpfBringForward()
	{
		if (WpfEnsure())
		{
			foreach (WpfGadgetHost current in HostedGadgets.list.Values)
			{
				// BringForward is called directly on the calling thread, not through each host's
				// dispatcher.
				current.BringForward();
			}
			return 1;
		}
		return 0;
	}

	internal static int WpfSerialize()
	{
		IEnumerator<WpfGadgetHost> enumerator = null;
		if (WpfEnsure())
		{
			try
			{
				// The blur timer is disposed first so it stops firing while the hosts are being
				// closed.
				if (GlobalManagedObjects.tmrBlurBehind != null)
				{
					Timer tmrBlurBehind = GlobalManagedObjects.tmrBlurBehind;
					tmrBlurBehind?.Dispose();
					GlobalManagedObjects.tmrBlurBehind = null;
				}
				// A new enumerator is taken on each pass because changing a Dictionary invalidates
				// enumerators already running. The loop ends only when Close has removed every
				// host from HostedGadgets.list.
				while (HostedGadgets.list.Count > 0)
				{
					enumerator = HostedGadgets.list.Values.GetEnumerator();
					if (enumerator.MoveNext())
					{
						WpfGadgetHost current = enumerator.Current;
						current.Close();
					}
				}
			}
			catch (Exception)
			{
			}
			// Returns 1 even if closing threw, because the catch above swallows the exception.
			return 1;
		}
		return 0;
	}

	internal static unsafe int WpfCanHandle(char* lpszPackagePath)
	{
		if (!WpfEnsure())
		{
			return 0;
		}
		// The pointer must address a null-terminated UTF-16 string.
		string packagePath = new string(lpszPackagePath);
		try
		{
			// Used only as a check: an absolute Windows path parses as a file URI, while a
			// relative or malformed path throws and gives 0.
			new Uri(packagePath);
			return new WpfGadgetSourceInfo(packagePath).IsWpfGadget ? 1 : 0;
		}
		catch (Exception)
		{
		}
		return 0;
	}

	internal unsafe static int WpfLoad(_WPFGADGET* pGadgetInfo)
	{
		try
		{
			Thread thread = new Thread(new ParameterizedThreadStart(WpfGadgetThreadProc));
			// WPF UI objects need a single-threaded apartment thread, and each gadget gets its
			// own.
			thread.SetApartmentState(ApartmentState.STA);
			IntPtr gadgetInfo = new IntPtr(pGadgetInfo);
			// The native gadget info is passed as an IntPtr and read later on the new thread, so
			// the memory it points to must stay valid until that thread uses it.
			thread.Start(gadgetInfo);
			// Returns 1 as soon as the thread starts; failures while loading the gadget on that
			// thread are not reported through this return value.
			return 1;
		}
		catch (Exception ex)
		{
			// Only errors in creating or starting the thread are handled here, and 0 is returned
			// for them.
			WpfHandleException(ex);
		}
		return 0;
	}

	internal unsafe static int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
	{
		// Passes the arguments straight to MessageBoxW and returns its result, which is the id of
		// the button pressed, or 0 on failure.
		return MessageBoxW(hWnd, lpText, lpCaption, uType);
	}
}
