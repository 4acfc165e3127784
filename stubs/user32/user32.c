/* Stand-in for Windows' user32.dll, built as libuser32.so and placed beside RaftNavigator.exe so
 * that Mono finds it for NativeDesktop's P/Invokes. It keeps plain, consistent state for one
 * process: window longs per window and index, the foreground window, and the hotkeys registered.
 * No real window is moved and no hotkey ever fires. */
#include <stdint.h>
#include <unistd.h>

typedef intptr_t HWND;

static struct { HWND window; int index; intptr_t value; } longs[256];
static int long_count;
static struct { HWND window; int id; uint32_t modifiers, key; } hotkeys[64];
static int hotkey_count;
static HWND foreground;

static intptr_t *slot(HWND window, int index)
{
    for (int i = 0; i < long_count; i++)
        if (longs[i].window == window && longs[i].index == index) return &longs[i].value;
    if (long_count == 256) return 0;
    longs[long_count].window = window;
    longs[long_count].index = index;
    longs[long_count].value = 0;
    return &longs[long_count++].value;
}

intptr_t SetWindowLongPtrW(HWND window, int index, intptr_t value)
{
    intptr_t *held = slot(window, index), old;
    if (!held) return 0;
    old = *held;
    *held = value;
    return old;
}

int32_t SetWindowLong(HWND window, int index, int32_t value) { return (int32_t)SetWindowLongPtrW(window, index, value); }

int32_t GetWindowLong(HWND window, int index)
{
    intptr_t *held = slot(window, index);
    return held ? (int32_t)*held : 0;
}

/* GW_OWNER (4) answers the owner set through GWLP_HWNDPARENT (-8). */
HWND GetWindow(HWND window, uint32_t command)
{
    intptr_t *held = command == 4 ? slot(window, -8) : 0;
    return held ? *held : 0;
}

int SetWindowPos(HWND window, HWND after, int x, int y, int width, int height, uint32_t flags) { return 1; }

int SetForegroundWindow(HWND window) { foreground = window; return window != 0; }

HWND GetForegroundWindow(void) { return foreground; }

/* Every window belongs to this process; no window belongs to none. */
uint32_t GetWindowThreadProcessId(HWND window, uint32_t *process)
{
    uint32_t id = window ? (uint32_t)getpid() : 0;
    if (process) *process = id;
    return id;
}

/* Fails, as Windows does, when another registration already holds the same combination. */
int RegisterHotKey(HWND window, int id, uint32_t modifiers, uint32_t key)
{
    modifiers &= ~0x4000u; /* MOD_NOREPEAT */
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].modifiers == modifiers && hotkeys[i].key == key) return 0;
    if (hotkey_count == 64) return 0;
    hotkeys[hotkey_count].window = window;
    hotkeys[hotkey_count].id = id;
    hotkeys[hotkey_count].modifiers = modifiers;
    hotkeys[hotkey_count++].key = key;
    return 1;
}

int UnregisterHotKey(HWND window, int id)
{
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].window == window && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--hotkey_count]; return 1; }
    return 0;
}
