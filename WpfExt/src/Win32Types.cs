using System;
using System.Runtime.InteropServices;

// The Win32 types of Module1's signatures, in their Windows layouts. The handles are opaque: only
// pointers to them are passed around.

internal struct HWND__ { public int unused; }

internal struct HINSTANCE__ { public int unused; }

internal struct HRSRC__ { public int unused; }

internal struct HKEY__ { public int unused; }

internal struct HICON__ { public int unused; }

internal struct HRGN__ { public int unused; }

[StructLayout(LayoutKind.Sequential)]
internal struct tagRECT
{
	public int left;
	public int top;
	public int right;
	public int bottom;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _SECURITY_ATTRIBUTES
{
	public uint nLength;
	public void* lpSecurityDescriptor;
	public int bInheritHandle;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _OVERLAPPED
{
	public UIntPtr Internal;
	public UIntPtr InternalHigh;
	public uint Offset;
	public uint OffsetHigh;
	public void* hEvent;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct _WIN32_FIND_DATAW
{
	public uint dwFileAttributes;
	public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
	public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
	public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
	public uint nFileSizeHigh;
	public uint nFileSizeLow;
	public uint dwReserved0;
	public uint dwReserved1;
	public fixed char cFileName[260];
	public fixed char cAlternateFileName[14];
}

/// <summary>
/// EXCEPTION_POINTERS: the exception record and the processor context, both opaque here.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _EXCEPTION_POINTERS
{
	public void* ExceptionRecord;
	public void* ContextRecord;
}

/// <summary>
/// What the Sidebar's side hands WpfLoad: the gadget's package folder and the gadget's id.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _WPFGADGET
{
	public char* lpszPackagePath;
	public Guid id;
}
