using System.Collections.Generic;
using System.Threading;

/// <summary>
/// The gadgets hosted in this AppDomain, by the native id of the thread each runs on.
/// </summary>
internal static class HostedGadgets
{
	internal static Dictionary<uint, WpfGadgetHost> list;
}

/// <summary>
/// The localized strings: a table of strings by id for each LCID, and the en-US table as the
/// fallback.
/// </summary>
internal static class LocalizedResources
{
	internal static Dictionary<int, Dictionary<uint, string>> data;

	internal static Dictionary<uint, string> defaultData;
}

internal static class GlobalManagedObjects
{
	/// <summary>
	/// One timer for all gadgets that keeps each blurred gadget's blur region in step with its
	/// size; made when a gadget first turns blur on.
	/// </summary>
	internal static Timer tmrBlurBehind;
}

internal partial class Module1
{
	// Whether the AppDomain's resolve handlers are added.
	internal static bool g_fAppDomainSetup;
}
