/* serial.dll 的替代实现：在 POSIX termios 上打开串口并收发（OpenSerial、SendBuf、RecvBuf、CloseSerial）。 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

static int fd = -1;

static speed_t Speed(int bps)
{
    switch (bps)
    {
    case 1200: return B1200;
    case 2400: return B2400;
    case 4800: return B4800;
    case 9600: return B9600;
    case 19200: return B19200;
    case 38400: return B38400;
    case 57600: return B57600;
    case 115200: return B115200;
    default: return B0;
    }
}

/* 距截止时间还剩的毫秒数 */
static int Remaining(const struct timespec *deadline)
{
    struct timespec now;
    long ms;

    clock_gettime(CLOCK_MONOTONIC, &now);
    ms = (deadline->tv_sec - now.tv_sec) * 1000 + (deadline->tv_nsec - now.tv_nsec) / 1000000;
    return ms > 0 ? (int)ms : 0;
}

static int Wait(short events, const struct timespec *deadline)
{
    struct pollfd p;
    int ret;

    p.fd = fd;
    p.events = events;
    do
    {
        ret = poll(&p, 1, Remaining(deadline));
    } while (ret < 0 && errno == EINTR);
    return ret > 0 && (p.revents & events);
}

int CloseSerial(void)
{
    if (fd >= 0)
    {
        close(fd);
        fd = -1;
    }
    return 0;
}

int OpenSerial(const char *com, int bps)
{
    struct termios tio;
    speed_t speed = Speed(bps);

    CloseSerial();
    if (speed == B0)
        return -1;
    fd = open(com, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0)
        return -1;
    if (tcgetattr(fd, &tio) != 0)
    {
        CloseSerial();
        return -1;
    }
    cfmakeraw(&tio);
    tio.c_cflag |= CLOCAL | CREAD;
    cfsetispeed(&tio, speed);
    cfsetospeed(&tio, speed);
    if (tcsetattr(fd, TCSANOW, &tio) != 0)
    {
        CloseSerial();
        return -1;
    }
    tcflush(fd, TCIOFLUSH);
    return 0;
}

int SendBuf(const char *data, int iLen, int iTimeout)
{
    struct timespec deadline;
    int sent = 0;
    ssize_t n;

    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += iTimeout;
    while (fd >= 0 && sent < iLen && Wait(POLLOUT, &deadline))
    {
        n = write(fd, data + sent, iLen - sent);
        if (n < 0 && errno != EAGAIN && errno != EINTR)
            return -1;
        if (n > 0)
            sent += n;
    }
    return sent == iLen ? 0 : -1;
}

int RecvBuf(char *data, int iLen, int iTimeout)
{
    struct timespec deadline;
    int got = 0;
    ssize_t n;

    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += iTimeout;
    while (fd >= 0 && got < iLen && Wait(POLLIN, &deadline))
    {
        n = read(fd, data + got, iLen - got);
        if (n < 0 && errno != EAGAIN && errno != EINTR)
            break;
        if (n > 0)
            got += n;
    }
    data[got] = '\0';
    return got;
}
