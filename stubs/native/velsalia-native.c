/* Stand-in for the Windows libraries user32, uxtheme and kernel32 that the program calls through
   P/Invoke. Mono has none of them; the program's config maps them here with dllmap. Each function
   answers as Windows does when the call changes nothing on screen; a window long is stored and
   read back per window handle. */
#include <stdint.h>
#include <stdlib.h>

typedef struct window_long {
    void *window;
    int index;
    int value;
    struct window_long *next;
} window_long;

static window_long *window_longs;

static window_long *find_window_long(void *window, int index, int create)
{
    window_long *item;
    for (item = window_longs; item; item = item->next)
        if (item->window == window && item->index == index)
            return item;
    if (!create)
        return NULL;
    item = calloc(1, sizeof(window_long));
    item->window = window;
    item->index = index;
    item->next = window_longs;
    window_longs = item;
    return item;
}

/* user32 */
int GetWindowLong(void *window, int index)
{
    window_long *item = find_window_long(window, index, 0);
    return item ? item->value : 0;
}

int SetWindowLong(void *window, int index, int value)
{
    window_long *item = find_window_long(window, index, 1);
    int previous = item->value;
    item->value = value;
    return previous;
}

int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, int flags)
{
    return 1;
}

int SetForegroundWindow(void *window)
{
    return 1;
}

intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam)
{
    return 0;
}

int GetScrollPos(int window, int bar)
{
    return 0;
}

int SetScrollPos(void *window, int bar, int position, int redraw)
{
    return 0;
}

/* uxtheme */
int SetWindowTheme(void *window, const void *app_name, const void *id_list)
{
    return 0;
}

/* kernel32 */
void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

int SetProcessWorkingSetSize(void *process, size_t minimum, size_t maximum)
{
    return 1;
}
