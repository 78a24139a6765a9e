/* Stand-in for the Windows DLLs that SendEncrypted calls (user32.dll FindWindow, shlwapi.dll
 * SHMessageBoxCheck, MAPI32.DLL MAPIFreeBuffer); SendEncrypted.dll.config maps them here.
 * FindWindow and SHMessageBoxCheck hand on to the handlers that the Office host registers. */
#include <stdlib.h>

typedef void *(*find_window_handler)(const char *title);
typedef int (*message_box_handler)(void *hwnd, const char *text, const char *title, unsigned type, int default_answer);

static find_window_handler find_window;
static message_box_handler message_box;

void SetWindowsHandlers(find_window_handler find, message_box_handler ask)
{
    find_window = find;
    message_box = ask;
}

void *FindWindow(const char *class_name, const char *title)
{
    return find_window ? find_window(title) : NULL;
}

int SHMessageBoxCheck(void *hwnd, const char *text, const char *title, unsigned type, int default_answer, const char *regval)
{
    return message_box ? message_box(hwnd, text, title, type, default_answer) : default_answer;
}

unsigned MAPIFreeBuffer(void *buffer)
{
    free(buffer);
    return 0;
}
