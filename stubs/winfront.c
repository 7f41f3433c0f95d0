/* Stand-in for Windows (user32/kernel32/advapi32) used when the program runs under Mono on Linux; not part of the Windows build.
   winfront CLASS: stands for another program's window of that class. It makes the window, brings it
   to the front, prints its handle and stays until it is ended. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

void *CreateWindowExA(uint32_t exstyle, const char *cls, const char *title, uint32_t style, int x, int y, int w, int h,
                      void *parent, void *menu, void *inst, void *param);
int SetForegroundWindow(void *hwnd);

int main(int argc, char **argv) {
    void *hwnd;
    if (argc != 2) { fprintf(stderr, "winfront: usage: winfront CLASS\n"); return 1; }
    hwnd = CreateWindowExA(0, argv[1], argv[1], 0, 0, 0, 0, 0, NULL, NULL, NULL, NULL);
    if (!hwnd || !SetForegroundWindow(hwnd)) { fprintf(stderr, "winfront: cannot make the window\n"); return 1; }
    printf("%llx\n", (unsigned long long)(uintptr_t)hwnd);
    fflush(stdout);
    for (;;) pause();
}
