/* Stand-in for user32.dll's RegisterHotKey and UnregisterHotKey on X11, for Mono (see
 * src/App.config). A hotkey is a key grab on the display's root window; a press posts WM_HOTKEY
 * with the hotkey's id to the window, as the ClientMessage that Mono's WinForms reads as a posted
 * message, so the form's WndProc handles it as on Windows. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>

#define WM_HOTKEY 0x0312
#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define VK_ESCAPE 0x1B
#define MAX_HOTKEYS 32

struct hotkey { int used; Window hwnd; int id; unsigned int modifiers; KeyCode keycode; unsigned int vk; };

static struct hotkey hotkeys[MAX_HOTKEYS];
static Display *display;
static Atom post_message_atom;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Lock and NumLock must not stop a hotkey, so each grab is made with and without them. */
static const unsigned int ignored_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void *listen_for_hotkeys(void *unused)
{
    XEvent event;
    for (;;) {
        XNextEvent(display, &event);
        if (event.type != KeyPress)
            continue;
        unsigned int state = event.xkey.state & (ControlMask | Mod1Mask | ShiftMask);
        pthread_mutex_lock(&lock);
        for (int i = 0; i < MAX_HOTKEYS; i++) {
            struct hotkey *h = &hotkeys[i];
            if (!h->used || h->keycode != event.xkey.keycode || h->modifiers != state)
                continue;
            XEvent message = { 0 };
            message.xclient.type = ClientMessage;
            message.xclient.window = h->hwnd;
            message.xclient.message_type = post_message_atom;
            message.xclient.format = 32;
            message.xclient.data.l[0] = h->hwnd;
            message.xclient.data.l[1] = WM_HOTKEY;
            message.xclient.data.l[2] = h->id;
            message.xclient.data.l[3] = (h->vk << 16) | (state & ControlMask ? MOD_CONTROL : 0) | (state & Mod1Mask ? MOD_ALT : 0);
            XSendEvent(display, h->hwnd, False, 0, &message);
            XFlush(display);
        }
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

static int open_display(void)
{
    if (display)
        return 1;
    XInitThreads();
    display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    post_message_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    pthread_t thread;
    pthread_create(&thread, NULL, listen_for_hotkeys, NULL);
    pthread_detach(thread);
    return 1;
}

static void grab(struct hotkey *h, int on)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++) {
        if (on)
            XGrabKey(display, h->keycode, h->modifiers | ignored_masks[i], root, True, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(display, h->keycode, h->modifiers | ignored_masks[i], root);
    }
    XFlush(display);
}

int RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    KeySym keysym;
    if (vk == VK_ESCAPE)
        keysym = XK_Escape;
    else if (vk >= 'A' && vk <= 'Z')
        keysym = XK_a + (vk - 'A');
    else
        return 0;

    pthread_mutex_lock(&lock);
    int registered = 0;
    if (open_display()) {
        for (int i = 0; i < MAX_HOTKEYS && !registered; i++) {
            if (hotkeys[i].used)
                continue;
            struct hotkey *h = &hotkeys[i];
            h->hwnd = (Window)hWnd;
            h->id = id;
            h->vk = vk;
            h->modifiers = (fsModifiers & MOD_CONTROL ? ControlMask : 0) | (fsModifiers & MOD_ALT ? Mod1Mask : 0);
            h->keycode = XKeysymToKeycode(display, keysym);
            h->used = 1;
            grab(h, 1);
            registered = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return registered;
}

int UnregisterHotKey(void *hWnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        struct hotkey *h = &hotkeys[i];
        if (h->used && h->hwnd == (Window)hWnd && h->id == id) {
            grab(h, 0);
            h->used = 0;
            found = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}
