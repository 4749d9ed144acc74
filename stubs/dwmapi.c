/*
 * Stand-in for Windows' dwmapi.dll (the Desktop Window Manager), which Mono lacks.
 * Built into libdwmapi.so, which Mono loads for DllImport("dwmapi.dll").
 * It keeps the composition state (on until DwmEnableComposition turns it off) and the
 * margins it was last given, which DwmStandInLastMargins hands back to a test.
 * It draws nothing: there is no compositor behind it.
 */
#include <stdint.h>

typedef int32_t HRESULT;
typedef struct { int32_t cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight; } MARGINS;

#define S_OK 0
#define DWM_E_COMPOSITIONDISABLED ((HRESULT)0x80263001)

static int32_t composition = 1;
static void *last_hwnd;
static MARGINS last_margins;

HRESULT DwmIsCompositionEnabled(int32_t *pfEnabled)
{
	*pfEnabled = composition;
	return S_OK;
}

/* DWM_EC_DISABLECOMPOSITION is 0, DWM_EC_ENABLECOMPOSITION is 1. */
HRESULT DwmEnableComposition(uint32_t uCompositionAction)
{
	composition = uCompositionAction != 0;
	return S_OK;
}

HRESULT DwmExtendFrameIntoClientArea(void *hWnd, const MARGINS *pMarInset)
{
	if (!composition)
		return DWM_E_COMPOSITIONDISABLED;
	last_hwnd = hWnd;
	last_margins = *pMarInset;
	return S_OK;
}

/* Not in Windows: the window and margins of the last DwmExtendFrameIntoClientArea that took. */
void *DwmStandInLastMargins(MARGINS *pMargins)
{
	*pMargins = last_margins;
	return last_hwnd;
}
