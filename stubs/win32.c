/* Stand-in for the Windows host, not Windows itself: the kernel32 and advapi32 calls that
   CashDrawReceive makes, done with POSIX calls so that it runs under Mono on Linux.
   Built into libadvapi32.so and loaded with LD_PRELOAD (see README.md).
   Handles are file descriptors; `\\.\NAME` is the file NAME in the working directory; a named
   pipe is a Unix-domain socket; the service control manager keeps its records in $SCM_STORE. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/un.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define MAX_FD 1024

static __thread int last_error;

static int fail(int code)
{
    last_error = errno = code;
    return 0;
}

static int fail_errno(void)
{
    switch (errno) {
    case ENOENT: return fail(2);        /* ERROR_FILE_NOT_FOUND */
    case EACCES: return fail(5);        /* ERROR_ACCESS_DENIED */
    case EBADF: return fail(6);         /* ERROR_INVALID_HANDLE */
    case ENOTTY: return fail(1);        /* ERROR_INVALID_FUNCTION */
    case ECONNREFUSED: return fail(231); /* ERROR_PIPE_BUSY */
    default: return fail(31);           /* ERROR_GEN_FAILURE */
    }
}

static intptr_t bad(int fd)
{
    int saved = errno;
    if (fd >= 0) close(fd);
    errno = saved;
    fail_errno();
    return -1;
}

int GetLastError(void)
{
    return last_error;
}

static int unix_socket(const char *path, struct sockaddr_un *addr)
{
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    snprintf(addr->sun_path, sizeof addr->sun_path, "%s", path);
    return socket(AF_UNIX, SOCK_SEQPACKET, 0);
}

static const char *path_of(const char *name)
{
    return strncmp(name, "\\\\.\\", 4) ? name : name + 4;
}

/* ---- kernel32: named pipes, files and comm ports ---- */

intptr_t CreateNamedPipeA(const char *name, unsigned mode, unsigned pipeMode, unsigned maxInstances,
                          unsigned outSize, unsigned inSize, unsigned timeout, void *security)
{
    struct sockaddr_un addr;
    int s = unix_socket(path_of(name), &addr);
    unlink(addr.sun_path);
    if (s < 0 || bind(s, (struct sockaddr *)&addr, sizeof addr) || listen(s, 8))
        return bad(s);
    return s;
}

/* The instance's handle becomes the connection to its client. */
int ConnectNamedPipe(int pipe, void *overlapped)
{
    int c = accept(pipe, NULL, NULL);
    if (c < 0) return fail_errno();
    dup2(c, pipe);
    close(c);
    return 1;
}

intptr_t CreateFileA(const char *name, unsigned access, unsigned share, void *security,
                     unsigned disposition, unsigned flags, intptr_t templateFile)
{
    const char *path = path_of(name);
    struct stat st;
    int fd;
    if (stat(path, &st) == 0 && S_ISSOCK(st.st_mode)) {
        struct sockaddr_un addr;
        fd = unix_socket(path, &addr);
        if (connect(fd, (struct sockaddr *)&addr, sizeof addr)) return bad(fd);
        return fd;
    }
    fd = open(path, O_NOCTTY | ((access & GENERIC_READ) ? ((access & GENERIC_WRITE) ? O_RDWR : O_RDONLY) : O_WRONLY));
    return fd < 0 ? bad(-1) : fd;
}

static int read_timeout[MAX_FD];

static int is_port(int h)
{
    return h >= 0 && h < MAX_FD && isatty(h);
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

int ReadFile(int h, char *buffer, int toRead, int *read_, void *overlapped)
{
    *read_ = 0;
    if (is_port(h) && read_timeout[h] > 0) {
        /* a port with a read timeout: what comes within it */
        long deadline = now_ms() + read_timeout[h];
        while (*read_ < toRead) {
            struct pollfd p = { h, POLLIN, 0 };
            long left = deadline - now_ms();
            if (left <= 0 || poll(&p, 1, (int)left) <= 0) break;
            ssize_t n = read(h, buffer + *read_, toRead - *read_);
            if (n <= 0) break;
            *read_ += n;
        }
        return 1;
    }
    ssize_t n = read(h, buffer, toRead);
    if (n < 0) return fail_errno();
    *read_ = n;
    return 1;
}

int WriteFile(int h, const char *buffer, int toWrite, int *written, void *overlapped)
{
    ssize_t n = write(h, buffer, toWrite);
    *written = n < 0 ? 0 : n;
    return n < 0 ? fail_errno() : 1;
}

int CloseHandle(int h)
{
    if (h >= 0 && h < MAX_FD) read_timeout[h] = 0;
    return close(h) ? fail_errno() : 1;
}

typedef struct {
    uint32_t DCBlength, BaudRate, flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
             WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

static const unsigned bauds[][2] = {
    { 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 },
    { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }
};
/* DCB parity: none, odd, even, mark, space */
static const tcflag_t parities[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };

int GetCommState(int h, DCB *dcb)
{
    struct termios t;
    tcflag_t c;
    if (tcgetattr(h, &t)) return fail_errno();
    c = t.c_cflag;
    for (size_t i = 0; i < sizeof bauds / sizeof bauds[0]; i++)
        if (bauds[i][1] == cfgetospeed(&t)) dcb->BaudRate = bauds[i][0];
    dcb->ByteSize = 5 + (c & CSIZE) / CS6;
    for (uint8_t p = 0; p < 5; p++)
        if ((c & (PARENB | PARODD | CMSPAR)) == parities[p]) dcb->Parity = p;
    dcb->StopBits = (c & CSTOPB) ? 2 : 0;
    return 1;
}

int SetCommState(int h, DCB *dcb)
{
    struct termios t;
    size_t i = 0;
    if (tcgetattr(h, &t)) return fail_errno();
    while (i < sizeof bauds / sizeof bauds[0] && bauds[i][0] != dcb->BaudRate) i++;
    if (i == sizeof bauds / sizeof bauds[0] || dcb->ByteSize < 5 || dcb->ByteSize > 8
        || dcb->Parity > 4 || dcb->StopBits > 2)
        return fail(87);                /* ERROR_INVALID_PARAMETER */
    cfmakeraw(&t);
    cfsetspeed(&t, bauds[i][1]);
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
    t.c_cflag |= CREAD | CLOCAL | (dcb->ByteSize - 5) * CS6 | parities[dcb->Parity]
                 | (dcb->StopBits ? CSTOPB : 0);
    return tcsetattr(h, TCSANOW, &t) ? fail_errno() : 1;
}

int GetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
    if (!is_port(h)) return fail_errno();
    memset(timeouts, 0, sizeof *timeouts);
    timeouts->ReadTotalTimeoutConstant = read_timeout[h];
    return 1;
}

int SetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
    if (!is_port(h)) return fail_errno();
    read_timeout[h] = timeouts->ReadTotalTimeoutConstant;
    return 1;
}

/* Mono's SerialPort sets DTR/RTS; a pty has no modem lines and refuses, so say yes. */
int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    long r = syscall(SYS_ioctl, fd, request, arg);
    if (r < 0 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}

/* ---- advapi32: the service control manager ----
   $SCM_STORE/NAME.service holds a service's display name, binary path and start type,
   NAME.description its description, NAME.status its last reported state and process id,
   NAME.control is the socket of the running service's dispatcher. */

#define ERROR_INVALID_HANDLE 6
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_FAILED_SERVICE_CONTROLLER_CONNECT 1063
#define ERROR_SERVICE_EXISTS 1073
#define SERVICE_STOPPED 1
#define SERVICE_START_PENDING 2

typedef struct {
    int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
        dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

typedef struct {
    char *lpServiceName;
    void (*lpServiceProc)(int, char **);
} SERVICE_TABLE_ENTRY;

static char *handles[64];               /* handle n names its service; "" is the manager */

static intptr_t new_handle(const char *name)
{
    for (int i = 0; i < 64; i++)
        if (!handles[i]) {
            handles[i] = strdup(name);
            return i + 1;
        }
    return fail(4);                     /* ERROR_TOO_MANY_OPEN_FILES */
}

static const char *service_of(intptr_t h)
{
    return h >= 1 && h <= 64 ? handles[h - 1] : NULL;
}

static const char *store_file(const char *name, const char *ending)
{
    static __thread char path[4096];
    snprintf(path, sizeof path, "%s/%s%s", getenv("SCM_STORE"), name, ending);
    return path;
}

static void write_status(const char *name, int state, int pid)
{
    FILE *f = fopen(store_file(name, ".status"), "w");
    if (f) {
        fprintf(f, "%d %d\n", state, pid);
        fclose(f);
    }
}

intptr_t OpenSCManagerA(const char *machine, const char *database, unsigned access)
{
    const char *store = getenv("SCM_STORE");
    if (!store || (mkdir(store, 0755) && errno != EEXIST)) return fail(5);
    return new_handle("");
}

intptr_t CreateServiceA(intptr_t manager, const char *name, const char *display, unsigned desiredAccess,
                        unsigned type, unsigned startType, unsigned errorControl, const char *path,
                        const char *group, int tagId, const char *dependencies, const char *user,
                        const char *password)
{
    FILE *f;
    if (!service_of(manager)) return fail(ERROR_INVALID_HANDLE);
    if (!access(store_file(name, ".service"), F_OK)) return fail(ERROR_SERVICE_EXISTS);
    if (!(f = fopen(store_file(name, ".service"), "w"))) return fail_errno();
    fprintf(f, "%s\n%s\n%u\n", display, path, startType);
    fclose(f);
    return new_handle(name);
}

intptr_t OpenServiceA(intptr_t manager, const char *name, unsigned desiredAccess)
{
    if (!service_of(manager)) return fail(ERROR_INVALID_HANDLE);
    if (access(store_file(name, ".service"), F_OK)) return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return new_handle(name);
}

int ChangeServiceConfig2A(intptr_t service, unsigned level, char **info)
{
    const char *name = service_of(service);
    FILE *f;
    if (!name || !*name) return fail(ERROR_INVALID_HANDLE);
    if (level == 1 && (f = fopen(store_file(name, ".description"), "w"))) {
        fprintf(f, "%s\n", *info);      /* SERVICE_CONFIG_DESCRIPTION */
        fclose(f);
    }
    return 1;
}

int DeleteService(intptr_t service)
{
    const char *name = service_of(service);
    if (!name || !*name) return fail(ERROR_INVALID_HANDLE);
    if (unlink(store_file(name, ".service"))) return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    unlink(store_file(name, ".description"));
    return 1;
}

int CloseServiceHandle(intptr_t h)
{
    if (!service_of(h)) return fail(ERROR_INVALID_HANDLE);
    free(handles[h - 1]);
    handles[h - 1] = NULL;
    return 1;
}

/* Launches the binary with no arguments, in a session of its own, as the manager does. */
intptr_t StartServiceA(intptr_t service, int argc, char **argv)
{
    const char *name = service_of(service);
    char path[4096] = "";
    FILE *f;
    pid_t pid;
    if (!name || !*name) return fail(ERROR_INVALID_HANDLE);
    if (!(f = fopen(store_file(name, ".service"), "r"))) return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    if (!fgets(path, sizeof path, f) || !fgets(path, sizeof path, f)) path[0] = 0;
    fclose(f);
    path[strcspn(path, "\n")] = 0;
    if (path[0] == '"') {               /* a quoted image path is taken whole, without its quotes */
        size_t quoted = strcspn(path + 1, "\"");
        memmove(path, path + 1, quoted);
        path[quoted] = 0;
    }
    if ((pid = fork()) < 0) return fail_errno();
    if (pid == 0) {
        int null = open("/dev/null", O_RDWR);
        size_t n = strlen(path);
        setsid();
        dup2(null, 0);
        dup2(null, 1);
        dup2(null, 2);
        closefrom(3);
        setenv("SCM_SERVICE", name, 1);
        if (n > 4 && !strcasecmp(path + n - 4, ".exe"))
            execlp("mono", "mono", path, (char *)NULL);
        else
            execl(path, path, (char *)NULL);
        _exit(127);
    }
    write_status(name, SERVICE_START_PENDING, pid);
    return 1;
}

static SERVICE_STATUS status;
static void (*handler)(int);
static volatile int main_returned;

static void *run_service_main(void *entry)
{
    SERVICE_TABLE_ENTRY *table = entry;
    char *argv[] = { table->lpServiceName, NULL };
    table->lpServiceProc(1, argv);
    main_returned = 1;
    return NULL;
}

/* Runs ServiceMain on a thread of its own and hands it the controls that ControlService sends,
   until it has reported SERVICE_STOPPED and returned. */
int StartServiceCtrlDispatcherA(SERVICE_TABLE_ENTRY *table)
{
    const char *name = getenv("SCM_SERVICE");
    struct sockaddr_un addr;
    pthread_t thread;
    int s;
    if (!name) return fail(ERROR_FAILED_SERVICE_CONTROLLER_CONNECT);
    s = unix_socket(store_file(name, ".control"), &addr);
    unlink(addr.sun_path);
    if (s < 0 || bind(s, (struct sockaddr *)&addr, sizeof addr) || listen(s, 4)) {
        bad(s);
        return 0;
    }
    pthread_create(&thread, NULL, run_service_main, table);
    while (!main_returned || status.dwCurrentState != SERVICE_STOPPED) {
        struct pollfd p = { s, POLLIN, 0 };
        int c, control;
        if (poll(&p, 1, 200) <= 0 || (c = accept(s, NULL, NULL)) < 0) continue;
        if (read(c, &control, sizeof control) == sizeof control && handler) handler(control);
        write(c, &status, sizeof status);
        close(c);
    }
    pthread_join(thread, NULL);
    close(s);
    unlink(addr.sun_path);
    return 1;
}

intptr_t RegisterServiceCtrlHandlerA(const char *name, void (*proc)(int))
{
    handler = proc;
    return new_handle(name);
}

int SetServiceStatus(intptr_t h, SERVICE_STATUS *newStatus)
{
    const char *name = service_of(h);
    if (!name) return fail(ERROR_INVALID_HANDLE);
    status = *newStatus;
    write_status(name, status.dwCurrentState, getpid());
    return 1;
}

intptr_t ControlService(intptr_t service, int control, SERVICE_STATUS *reply)
{
    const char *name = service_of(service);
    struct sockaddr_un addr;
    int c, ok;
    if (!name || !*name) return fail(ERROR_INVALID_HANDLE);
    c = unix_socket(store_file(name, ".control"), &addr);
    if (c < 0 || connect(c, (struct sockaddr *)&addr, sizeof addr)) {
        if (c >= 0) close(c);
        return fail(ERROR_SERVICE_NOT_ACTIVE);
    }
    ok = write(c, &control, sizeof control) == sizeof control && read(c, reply, sizeof *reply) == sizeof *reply;
    close(c);
    return ok ? 1 : fail(ERROR_SERVICE_NOT_ACTIVE);
}
