/* Stands in for Windows' dwmapi.dll: there is no desktop window manager, so every call fails with
 * E_FAIL, which the callers treat as "no DWM frame". */
#include <stdint.h>
#define E_FAIL ((int32_t)0x80004005)
int32_t DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size) { return E_FAIL; }
int32_t DwmGetWindowAttribute(void *hwnd, int attr, void *value, int size) { return E_FAIL; }
