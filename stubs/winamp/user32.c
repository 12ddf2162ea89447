/* Stand-in for the Windows calls (user32 and Kernel32) by which BlueAmp and WinAmpSDK reach Winamp. Built as
   libuser32.so and copied as libKernel32.so beside BlueAmp.exe: window messages go to the window's program (the
   stand-in winamp) over the Unix socket named after its window class; a window handle is its class name. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <sys/uio.h>
#include <unistd.h>
#include "window.h"

/* Sends one message to the window when rq is given; 0 when the window doesn't answer. */
static int call(const char *class_name, const struct request *rq, struct reply *rp)
{
    struct sockaddr_un addr;
    socklen_t length = window_address(&addr, class_name);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    int ok = connect(fd, (struct sockaddr *)&addr, length) == 0
             && (!rq || (send(fd, rq, sizeof *rq, MSG_NOSIGNAL) == sizeof *rq
                         && recv(fd, rp, sizeof *rp, MSG_WAITALL) == sizeof *rp));
    close(fd);
    return ok;
}

void *FindWindow(const char *class_name, const char *window_name)
{
    return class_name && call(class_name, NULL, NULL) ? strdup(class_name) : NULL;
}

int SendMessage(const char *hwnd, int msg, int wparam, unsigned lparam)
{
    struct request rq = { msg, wparam, lparam };
    struct reply rp;
    return hwnd && call(hwnd, &rq, &rp) ? rp.result : 0;
}

/* Copies the window text; returns its length in characters. */
int GetWindowText(const char *hwnd, char *text, int max)
{
    struct request rq = { WM_GETTEXT, 0, 0 };
    struct reply rp;
    int length = 0;
    if (!hwnd || max <= 0 || !call(hwnd, &rq, &rp))
        return 0;
    strncpy(text, rp.text, max - 1);
    text[max - 1] = 0;
    for (const char *c = text; *c; c++)
        length += (*c & 0xC0) != 0x80;
    return length;
}

/* A process handle is its id. */
intptr_t OpenProcess(unsigned access, int inherit, unsigned process_id)
{
    return process_id;
}

int ReadProcessMemory(intptr_t process, void *address, void *buffer, unsigned size, unsigned *bytes_read)
{
    struct iovec local = { buffer, size }, remote = { address, size };
    ssize_t n = process_vm_readv((pid_t)process, &local, 1, &remote, 1, 0);
    *bytes_read = n > 0 ? n : 0;
    return n > 0;
}
