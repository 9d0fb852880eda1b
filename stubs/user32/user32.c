/* Stand-in for Windows' user32.dll under Mono, which has none. Built by FinalWord.csproj with gcc
   into libuser32.dll.so beside the exe, where Mono looks for "user32.dll". It holds only the two
   calls galvonexTextBox and galvonexListBox make; the painted scroll bars do the rest. */
#include <stdint.h>

/* There is no native bar to hide: report success. */
int ShowScrollBar(void *hWnd, int wBar, int bShow)
{
    return 1;
}

/* No edit-control messages are served: EM_GETFIRSTVISIBLELINE reads line 0, EM_LINESCROLL does
   nothing. */
intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
