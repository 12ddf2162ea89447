/* Stand-in for Winamp, a host program that can't run here. "winamp FILE..." holds a playlist of the files named
   (it plays nothing), shows Winamp's window text and answers the window messages that BlueAmp and WinAmpSDK send,
   which reach it through the stand-in user32 (user32.c). It prints its state after each change. Built without
   PIE, so the addresses of the strings it hands out fit the int that SendMessage returns. */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include "window.h"

enum { STOPPED, PLAYING, PAUSED };
static int count, pos, state = STOPPED, volume = 255, shuffle, repeat;
static char **paths;
static char memory[512]; /* where the strings asked for by IPC 211 and 212 are handed out, one after another:
                            as in Winamp, the bytes after a string's 0 are what was there before */

/* The entry's file name without folder and extension. */
static const char *title(int i)
{
    static char name[512];
    const char *slash = strrchr(paths[i], '/');
    strncpy(name, slash ? slash + 1 : paths[i], sizeof name - 1);
    char *dot = strrchr(name, '.');
    if (dot && dot != name)
        *dot = 0;
    return name;
}

static void window_text(char *text)
{
    snprintf(text, sizeof memory, "%d. %s - Winamp%s", pos + 1, title(pos),
             state == PLAYING ? "" : state == PAUSED ? " [Paused]" : " [Stopped]");
}

static void report(void)
{
    char text[sizeof memory];
    window_text(text);
    printf("%s | volume %d | shuffle %s | repeat %s\n", text, volume, shuffle ? "on" : "off", repeat ? "on" : "off");
    fflush(stdout);
}

static int hand_out(const char *text)
{
    snprintf(memory, sizeof memory, "%s", text);
    return (int)(intptr_t)memory;
}

static int answer(const struct request *rq, char *text)
{
    int entry = rq->wparam >= 0 && rq->wparam < count;
    if (rq->msg == WM_GETTEXT)
        window_text(text);
    else if (rq->msg == WM_COMMAND && rq->wparam >= 40044 && rq->wparam <= 40048) {
        switch (rq->wparam) {
        case 40044: pos = (pos + count - 1) % count; break;
        case 40045: state = PLAYING; break;
        case 40046: state = state == PLAYING ? PAUSED : state == PAUSED ? PLAYING : STOPPED; break;
        case 40047: state = STOPPED; break;
        case 40048: pos = (pos + 1) % count; break;
        }
        report();
    } else if (rq->msg == WM_USER) {
        switch (rq->lparam) {
        case 121: if (entry) pos = rq->wparam; break;
        case 122: volume = rq->wparam; break;
        case 124: return count;
        case 125: return pos;
        case 211: return entry ? hand_out(paths[rq->wparam]) : 0;
        case 212: return entry ? hand_out(title(rq->wparam)) : 0;
        case 250: return shuffle;
        case 251: return repeat;
        case 252: shuffle = rq->wparam != 0; break;
        case 253: repeat = rq->wparam != 0; break;
        default: return 0;
        }
        report();
    }
    return 0;
}

int main(int argc, char **argv)
{
    struct sockaddr_un addr;
    socklen_t length = window_address(&addr, "Winamp v1.x");
    int server = socket(AF_UNIX, SOCK_STREAM, 0);
    if (argc < 2) {
        fprintf(stderr, "usage: winamp FILE...\n");
        return 2;
    }
    if (bind(server, (struct sockaddr *)&addr, length) || listen(server, 16)) {
        perror("winamp");
        return 1;
    }
    count = argc - 1;
    paths = calloc(count, sizeof *paths);
    for (int i = 0; i < count; i++) {
        char *full = realpath(argv[i + 1], NULL);
        paths[i] = full ? full : argv[i + 1];
    }
    report();
    for (;;) {
        int client = accept(server, NULL, NULL);
        struct request rq;
        struct reply rp = { 0 };
        if (recv(client, &rq, sizeof rq, MSG_WAITALL) == sizeof rq) {
            rp.result = answer(&rq, rp.text);
            send(client, &rp, sizeof rp, MSG_NOSIGNAL);
        }
        close(client);
    }
}
