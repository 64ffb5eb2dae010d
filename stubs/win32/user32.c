/*
 * Stand-in for the few user32.dll functions the forms call outside a try, for Mono on Linux,
 * which has no user32. Built into libuser32.so, which Mono loads for "user32.dll" when its folder
 * is on LD_LIBRARY_PATH. There is no window manager state behind it: GetWindowLong and
 * SetWindowLong keep each window's values in a small table, and the rest report success.
 */
#include <stdint.h>

#define SLOTS 256

static struct { intptr_t hwnd; int index; int value; } table[SLOTS];
static int used;

static int *slot(intptr_t hwnd, int index, int create)
{
    for (int i = 0; i < used; i++)
        if (table[i].hwnd == hwnd && table[i].index == index) return &table[i].value;
    if (!create) return 0;
    /* A full table overwrites the slot that the handle picks. */
    int i = used < SLOTS ? used++ : (int)((uintptr_t)hwnd % SLOTS);
    table[i].hwnd = hwnd;
    table[i].index = index;
    table[i].value = 0;
    return &table[i].value;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int *v = slot(hwnd, index, 0);
    return v ? *v : 0;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int *v = slot(hwnd, index, 1);
    int old = *v;
    *v = value;
    return old;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

int ReleaseCapture(void) { return 1; }
