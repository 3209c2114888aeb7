/*
 * Stand-in for Windows' user32.dll, for running the terminal under Mono on Linux.
 *
 * Veldelor.Technology.UI's Keyboard class calls user32's GetKeyState, which only Windows has.
 * This small native library gives that call an answer from the X server's key map: the high bit
 * (0x8000) is set while the key is held down. The assembly's mono dllmap
 * (Veldelor.Technology.UI.dll.config) points "user32.dll" at this library; the build compiles it
 * with gcc. Without a display every key reads as up.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

/* The X key symbols of a Windows virtual-key code; at most two (left and right), 0 for none. */
static void virtual_key_symbols(int vk, KeySym symbols[2])
{
    symbols[0] = 0;
    symbols[1] = 0;
    if (vk >= 'A' && vk <= 'Z') {
        symbols[0] = XK_a + (vk - 'A');
    } else if (vk >= '0' && vk <= '9') {
        symbols[0] = XK_0 + (vk - '0');
    } else if (vk >= 0x70 && vk <= 0x87) {
        symbols[0] = XK_F1 + (vk - 0x70);
    } else {
        switch (vk) {
        case 0x08: symbols[0] = XK_BackSpace; break;
        case 0x09: symbols[0] = XK_Tab; break;
        case 0x0D: symbols[0] = XK_Return; break;
        case 0x10: symbols[0] = XK_Shift_L; symbols[1] = XK_Shift_R; break;
        case 0x11: symbols[0] = XK_Control_L; symbols[1] = XK_Control_R; break;
        case 0x12: symbols[0] = XK_Alt_L; symbols[1] = XK_Alt_R; break;
        case 0x14: symbols[0] = XK_Caps_Lock; break;
        case 0x1B: symbols[0] = XK_Escape; break;
        case 0x20: symbols[0] = XK_space; break;
        case 0x21: symbols[0] = XK_Prior; break;
        case 0x22: symbols[0] = XK_Next; break;
        case 0x23: symbols[0] = XK_End; break;
        case 0x24: symbols[0] = XK_Home; break;
        case 0x25: symbols[0] = XK_Left; break;
        case 0x26: symbols[0] = XK_Up; break;
        case 0x27: symbols[0] = XK_Right; break;
        case 0x28: symbols[0] = XK_Down; break;
        case 0x2D: symbols[0] = XK_Insert; break;
        case 0x2E: symbols[0] = XK_Delete; break;
        case 0xA0: symbols[0] = XK_Shift_L; break;
        case 0xA1: symbols[0] = XK_Shift_R; break;
        case 0xA2: symbols[0] = XK_Control_L; break;
        case 0xA3: symbols[0] = XK_Control_R; break;
        case 0xA4: symbols[0] = XK_Alt_L; break;
        case 0xA5: symbols[0] = XK_Alt_R; break;
        }
    }
}

short GetKeyState(int keyCode)
{
    char keys[32];
    KeySym symbols[2];
    int i;

    if (display == NULL) {
        display = XOpenDisplay(NULL);
        if (display == NULL) {
            return 0;
        }
    }
    virtual_key_symbols(keyCode, symbols);
    XQueryKeymap(display, keys);
    for (i = 0; i < 2; i++) {
        KeyCode code = symbols[i] ? XKeysymToKeycode(display, symbols[i]) : 0;
        if (code != 0 && (keys[code / 8] & (1 << (code % 8)))) {
            return (short)0x8000;
        }
    }
    return 0;
}
