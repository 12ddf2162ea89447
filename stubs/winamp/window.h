/* What the stand-in winamp (winamp.c) and the stand-in user32 (user32.c) say to each other: one message and
   its answer a connection, over the abstract Unix socket named after the window class. */
#include <stddef.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>

#define WM_GETTEXT 0x000D
#define WM_COMMAND 0x0111
#define WM_USER 0x0400

struct request { int msg, wparam; unsigned lparam; };
struct reply { int result; char text[512]; };

static socklen_t window_address(struct sockaddr_un *addr, const char *class_name)
{
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    strncpy(addr->sun_path + 1, class_name, sizeof addr->sun_path - 2);
    return offsetof(struct sockaddr_un, sun_path) + 1 + strlen(addr->sun_path + 1);
}
