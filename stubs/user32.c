/* Stand-in for the four user32.dll functions that Form1's constructor calls to take the
   maximize entry off the window. Linux has no user32; Mono finds this library as
   libuser32.so beside the program. The window manager under Mono keeps its own menu,
   so these change nothing and report success. */

void *GetSystemMenu(void *hWnd, int bRevert)
{
    return hWnd;
}

int RemoveMenu(void *hMenu, unsigned int uPosition, unsigned int uFlags)
{
    return 1;
}

int GetWindowLong(void *hWnd, int nIndex)
{
    return 0;
}

int SetWindowLong(void *hWnd, int nIndex, int dwNewLong)
{
    return 0;
}
