/* Stands in for pipecomdll.dll, a native Windows named pipe library: the pipe server is a
 * Unix domain stream socket at $TMPDIR/CoreFxPipe_NAME, where .NET's NamedPipeClientStream
 * connects on Linux. One client at a time. */
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

static int server = -1, client = -1;

int openpipeserver(const char *name)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    const char *dir = getenv("TMPDIR");
    int n = snprintf(addr.sun_path, sizeof addr.sun_path, "%s/CoreFxPipe_%s", dir && *dir ? dir : "/tmp", name);
    if (n < 0 || n >= (int)sizeof addr.sun_path)
        return -1;
    unlink(addr.sun_path);
    server = socket(AF_UNIX, SOCK_STREAM, 0);
    if (server < 0 || bind(server, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(server, 1) < 0)
        return -1;
    return 0;
}

/* Waits for the client on first use, then for at least minlen bytes; -1 once it is gone. */
int readpipeserver(unsigned int minlen, unsigned int maxlen, unsigned char *data)
{
    unsigned int got = 0;
    if (client < 0 && (client = accept(server, NULL, NULL)) < 0)
        return -1;
    while (got < minlen) {
        ssize_t r = recv(client, data + got, maxlen - got, 0);
        if (r <= 0)
            return -1;
        got += r;
    }
    return got;
}

int writepipeserver(unsigned int len, const unsigned char *data)
{
    unsigned int sent = 0;
    while (sent < len) {
        ssize_t w = send(client, data + sent, len - sent, MSG_NOSIGNAL);
        if (w <= 0)
            return -1;
        sent += w;
    }
    return sent;
}
