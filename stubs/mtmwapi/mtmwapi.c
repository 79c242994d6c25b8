/*
 * Stand-in for SAXA's BP driver MTMWAPI.dll (the four calls BpSaxaLib makes), mapped by IxririoLib.dll.config.
 * Incoming calls come from a FIFO whose path is the environment variable MTMWAPI_FIFO (default /tmp/mtmwapi.fifo),
 * one line each: "<line number> <caller's number>", e.g. "3 0312345678" (an empty number for 非通知).
 * MTMW_Open makes the FIFO when it is missing, drops the calls that came while closed and gives a handle (-1 when it
 * can't be opened); MTMW_ReceiveEvent waits
 * for the next line (-1 once the handle is closed); MTMW_EventLine reads line[0] and the number from that event's data.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int open_handle = -1, handle_last = 0, fifo_fd = -1;

static int is_open(int handle)
{
    int ret;
    pthread_mutex_lock(&lock);
    ret = handle != -1 && handle == open_handle;
    pthread_mutex_unlock(&lock);
    return ret;
}

int MTMW_Open(void)
{
    const char *path = getenv("MTMWAPI_FIFO");
    int fd, handle;
    if (path == NULL || *path == '\0') path = "/tmp/mtmwapi.fifo";
    if (mkfifo(path, 0666) != 0 && errno != EEXIST) return -1;
    /* read and write, so that the FIFO stays open between writers */
    if ((fd = open(path, O_RDWR | O_NONBLOCK)) < 0) return -1;
    pthread_mutex_lock(&lock);
    if (fifo_fd >= 0) {
        unsigned char c;
        while (read(fifo_fd, &c, 1) == 1) {}
    }
    pthread_mutex_unlock(&lock);
    pthread_mutex_lock(&lock);
    if (fifo_fd >= 0) close(fifo_fd);
    fifo_fd = fd;
    handle = open_handle = ++handle_last;
    pthread_mutex_unlock(&lock);
    return handle;
}

int MTMW_Close(int handle)
{
    if (!is_open(handle)) return -1;
    pthread_mutex_lock(&lock);
    open_handle = -1;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Waits (wait ms, or without end when negative) for the next line; gives 0 with the line in buffer. */
int MTMW_ReceiveEvent(int handle, unsigned char *buffer, int bufferLen, int *dataLen, int wait)
{
    int len = 0, waited = 0;
    while (is_open(handle)) {
        struct pollfd p = { fifo_fd, POLLIN, 0 };
        unsigned char c;
        int rc = poll(&p, 1, 100);
        if (rc < 0 || (p.revents & (POLLNVAL | POLLERR))) return -1;
        if (rc == 0) {
            waited += 100;
            if (wait >= 0 && waited >= wait) return -1;
            continue;
        }
        while (read(fifo_fd, &c, 1) == 1) {
            if (c == '\n') {
                *dataLen = len;
                return 0;
            }
            if (len < bufferLen) buffer[len++] = c;
        }
    }
    return -1;
}

/* "<line> <number>": line[0] and srcNumber (NUL-padded to its 26 bytes); the arrays passed as null are left alone. */
int MTMW_EventLine(int handle, const unsigned char *data, int dataLen, int *station, int *line,
                   unsigned char *srcNumber, unsigned char *srcSubAddress, unsigned char *dstNumber)
{
    char text[256], *end;
    long value;
    const char *number;
    (void)station; (void)srcSubAddress; (void)dstNumber;
    if (!is_open(handle) || dataLen <= 0 || dataLen >= (int)sizeof text) return -1;
    memcpy(text, data, dataLen);
    text[dataLen] = '\0';
    value = strtol(text, &end, 10);
    if (end == text) return -1;
    number = end;
    while (*number == ' ') number++;
    if (line != NULL) line[0] = (int)value;
    if (srcNumber != NULL) {
        memset(srcNumber, 0, 26);
        strncpy((char *)srcNumber, number, 25);
    }
    return 0;
}
