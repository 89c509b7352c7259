/* A stand-in for Windows' user32.dll, for the tests on Linux: only the calls that run there.
   The test project builds it with gcc as libuser32.dll.so, which .NET loads for "user32.dll". */
#include <stdint.h>
#include <string.h>

typedef intptr_t (*WNDPROC)(intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam);

static intptr_t extra_info;

intptr_t GetMessageExtraInfo(void) { return extra_info; }

intptr_t SetMessageExtraInfo(intptr_t value)
{
    intptr_t old = extra_info;
    extra_info = value;
    return old;
}

intptr_t CallWindowProcW(WNDPROC prev, intptr_t hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return prev ? prev(hwnd, msg, wparam, lparam) : 0;
}

/* Here a raw-input handle is the address of a whole RAWINPUT report; dwSize is at offset 4. */
uint32_t GetRawInputData(const void *raw, uint32_t command, void *data, uint32_t *size, uint32_t header_size)
{
    uint32_t report_size;
    memcpy(&report_size, (const char *)raw + 4, sizeof report_size);
    if (*size < report_size) return UINT32_MAX;
    memcpy(data, raw, report_size);
    return report_size;
}
