/*
 * Stand-in for Windows' uxtheme.dll (the visual styles renderer), which Mono lacks.
 * Built into libuxtheme.so, which Mono loads for DllImport("uxtheme.dll").
 * Its one theme is a small table of window colours; DrawThemeTextEx draws nothing and keeps
 * what it was last given, which the UxThemeStandInLast* calls hand back to a test.
 */
#include <stdint.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
	uint32_t dwSize, dwFlags, crText, crBorder, crShadow;
	int32_t iTextShadowType, ptShadowOffsetX, ptShadowOffsetY, iBorderSize, iFontPropId, iColorPropId, iStateId;
	int32_t fApplyOverlay, iGlowSize;
	void *pfnDrawTextCallback;
	intptr_t lParam;
} DTTOPTS;

#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_PROP_ID_UNSUPPORTED ((HRESULT)0x80070490)

/* class WINDOW: part WP_FRAMELEFT (7), states FS_ACTIVE (1) and FS_INACTIVE (2), TMT_BORDERCOLOR (3801) */
static const struct { int32_t part, state, prop; uint32_t color; } window_colors[] = {
	{ 7, 1, 3801, 0x00D1B499 },
	{ 7, 2, 3801, 0x00DBCDBF },
};
static int window_theme;

#define MAX_TEXT 1024
static WCHAR last_text[MAX_TEXT];
static int32_t last_length = -1;
static uint32_t last_text_flags;
static RECT last_rect;
static DTTOPTS last_options;

void *OpenThemeData(void *hwnd, const WCHAR *pszClassList)
{
	static const char window[] = "WINDOW";
	int i;
	(void)hwnd;
	for (i = 0; window[i]; i++)
		if (pszClassList[i] != window[i] && pszClassList[i] != window[i] + ('a' - 'A'))
			return 0;
	return pszClassList[i] == 0 ? &window_theme : 0;
}

HRESULT GetThemeColor(void *hTheme, int32_t iPartId, int32_t iStateId, int32_t iPropId, uint32_t *pColor)
{
	size_t i;
	if (hTheme != &window_theme)
		return E_INVALIDARG;
	for (i = 0; i < sizeof window_colors / sizeof window_colors[0]; i++)
		if (window_colors[i].part == iPartId && window_colors[i].state == iStateId && window_colors[i].prop == iPropId) {
			*pColor = window_colors[i].color;
			return S_OK;
		}
	return E_PROP_ID_UNSUPPORTED;
}

HRESULT DrawThemeTextEx(void *hTheme, void *hdc, int32_t iPartId, int32_t iStateId, const WCHAR *pszText,
	int32_t cchText, uint32_t dwTextFlags, RECT *pRect, const DTTOPTS *pOptions)
{
	(void)hTheme; (void)hdc; (void)iPartId; (void)iStateId;
	if (cchText < 0)
		for (cchText = 0; pszText[cchText]; cchText++)
			;
	if (cchText > MAX_TEXT)
		cchText = MAX_TEXT;
	memcpy(last_text, pszText, cchText * sizeof(WCHAR));
	last_length = cchText;
	last_text_flags = dwTextFlags;
	last_rect = *pRect;
	last_options = *pOptions;
	return S_OK;
}

/* Not in Windows: the last text drawn (its length, or -1 before any) and its options. */
int32_t UxThemeStandInLastText(WCHAR *pszText, int32_t cchMax)
{
	int32_t n = last_length < 0 ? 0 : last_length;
	memcpy(pszText, last_text, (n < cchMax ? n : cchMax) * sizeof(WCHAR));
	return last_length;
}

void UxThemeStandInLastOptions(DTTOPTS *pOptions, RECT *pRect)
{
	*pOptions = last_options;
	*pRect = last_rect;
}
