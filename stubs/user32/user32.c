/*
 * Stand-in for Windows' user32.dll, built as libuser32.so and loaded by Mono for
 * [DllImport("user32.dll")]. It is not Windows: it keeps just the window calls that
 * LibPensoft makes, on windows stored as small files in one folder ($USER32_STUB_DIR,
 * by default /tmp/user32-stub), so that a host stand-in in another process (SharpPen)
 * can create windows and take the messages sent to them through the Stub* calls below.
 * This file is the only place that knows the folder's format:
 *   next             the last window handle given out (taken under flock)
 *   w<hwnd>          "pid parent id visible left top right bottom class"
 *   m<hwnd>.<ns>     one queued message: struct message, then the WM_COPYDATA bytes
 *   d<hwnd>.<ns>     the message the host took last; removed when it asks for the next one,
 *                    which is when a sender's SendMessage returns
 * A window whose process has ended counts as gone, as on Windows.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WM_COPYDATA 0x004A
#define SEND_TIMEOUT_MS 5000

typedef intptr_t HWND;

typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct { intptr_t dwData; int32_t cbData; void *lpData; } COPYDATASTRUCT;

typedef struct {
    int pid;
    HWND parent;
    int id;
    int visible;
    RECT rect;
    char cls[256];
} window;

struct message {
    uint32_t msg;
    int64_t wParam;
    int64_t dwData;
    int32_t cbData;
};

static const char *stub_dir(void)
{
    const char *dir = getenv("USER32_STUB_DIR");
    if (dir == NULL || *dir == '\0')
        dir = "/tmp/user32-stub";
    mkdir(dir, 0777);
    return dir;
}

static void window_path(char *path, size_t size, HWND hwnd)
{
    snprintf(path, size, "%s/w%ld", stub_dir(), (long)hwnd);
}

/* Removes the files of hwnd whose names start with kind: 'm' queued, 'd' being handled. */
static void remove_messages(HWND hwnd, char kind)
{
    char prefix[64], path[4096];
    DIR *d = opendir(stub_dir());
    struct dirent *e;
    snprintf(prefix, sizeof prefix, "%c%ld.", kind, (long)hwnd);
    if (d == NULL)
        return;
    while ((e = readdir(d)) != NULL) {
        if (strncmp(e->d_name, prefix, strlen(prefix)) == 0) {
            snprintf(path, sizeof path, "%s/%s", stub_dir(), e->d_name);
            unlink(path);
        }
    }
    closedir(d);
}

/* Reads a live window; a window left by an ended process is removed. */
static int read_window(HWND hwnd, window *w)
{
    char path[4096];
    FILE *f;
    int n;
    long parent;
    if (hwnd == 0)
        return 0;
    window_path(path, sizeof path, hwnd);
    f = fopen(path, "r");
    if (f == NULL)
        return 0;
    n = fscanf(f, "%d %ld %d %d %d %d %d %d %255s", &w->pid, &parent, &w->id, &w->visible,
               &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom, w->cls);
    fclose(f);
    w->parent = parent;
    if (n != 9)
        return 0;
    if (kill(w->pid, 0) != 0 && errno == ESRCH) {
        unlink(path);
        remove_messages(hwnd, 'm');
        remove_messages(hwnd, 'd');
        return 0;
    }
    return 1;
}

static int write_window(HWND hwnd, const window *w)
{
    char path[4096], tmp[4096 + 16];
    FILE *f;
    window_path(path, sizeof path, hwnd);
    snprintf(tmp, sizeof tmp, "%s.tmp%d", path, (int)getpid());
    f = fopen(tmp, "w");
    if (f == NULL)
        return 0;
    fprintf(f, "%d %ld %d %d %d %d %d %d %s\n", w->pid, (long)w->parent, w->id, w->visible,
            w->rect.left, w->rect.top, w->rect.right, w->rect.bottom, w->cls);
    fclose(f);
    return rename(tmp, path) == 0;
}

/* Calls match(w, arg) on each live window and returns the first handle it accepts. */
static HWND find(int (*match)(const window *, const void *), const void *arg)
{
    DIR *d = opendir(stub_dir());
    struct dirent *e;
    HWND found = 0;
    window w;
    if (d == NULL)
        return 0;
    while (found == 0 && (e = readdir(d)) != NULL) {
        char *end;
        long hwnd;
        if (e->d_name[0] != 'w')
            continue;
        hwnd = strtol(e->d_name + 1, &end, 10);
        if (*end == '\0' && read_window(hwnd, &w) && match(&w, arg))
            found = hwnd;
    }
    closedir(d);
    return found;
}

static int match_class(const window *w, const void *cls)
{
    return w->parent == 0 && strcmp(w->cls, (const char *)cls) == 0;
}

struct dlg_item { HWND parent; int id; };

static int match_item(const window *w, const void *arg)
{
    const struct dlg_item *item = arg;
    return w->parent == item->parent && w->id == item->id;
}

/* Queues a message for hwnd; returns the message file's path in path. */
static int queue_message(HWND hwnd, uint32_t msg, intptr_t wParam, intptr_t dwData,
                         const void *data, int32_t size, char *path, size_t pathSize)
{
    char tmp[4096];
    struct timespec ts;
    struct message m;
    FILE *f;
    window w;
    if (!read_window(hwnd, &w))
        return 0;
    clock_gettime(CLOCK_REALTIME, &ts);
    snprintf(path, pathSize, "%s/m%ld.%020llu", stub_dir(), (long)hwnd,
             (unsigned long long)ts.tv_sec * 1000000000ULL + (unsigned long long)ts.tv_nsec);
    snprintf(tmp, sizeof tmp, "%s/t%d.%ld", stub_dir(), (int)getpid(), (long)ts.tv_nsec);
    f = fopen(tmp, "wb");
    if (f == NULL)
        return 0;
    memset(&m, 0, sizeof m);
    m.msg = msg;
    m.wParam = wParam;
    m.dwData = dwData;
    m.cbData = size;
    fwrite(&m, sizeof m, 1, f);
    if (size > 0)
        fwrite(data, 1, (size_t)size, f);
    fclose(f);
    return rename(tmp, path) == 0;
}

HWND FindWindowA(const char *lpClassName, const char *lpWindowName)
{
    (void)lpWindowName; /* windows have no titles here */
    if (lpClassName == NULL)
        return 0;
    return find(match_class, lpClassName);
}

HWND GetDlgItem(HWND hDlg, int nIDDlgItem)
{
    struct dlg_item item;
    item.parent = hDlg;
    item.id = nIDDlgItem;
    return hDlg == 0 ? 0 : find(match_item, &item);
}

int IsWindowVisible(HWND hWnd)
{
    window w;
    return read_window(hWnd, &w) && w.visible;
}

int GetWindowRect(HWND hWnd, RECT *lpRect)
{
    window w;
    if (!read_window(hWnd, &w))
        return 0;
    *lpRect = w.rect;
    return 1;
}

/* Only WM_COPYDATA is sent; it waits, bounded, until the window's process has handled it. */
intptr_t SendMessageA(HWND hWnd, uint32_t Msg, intptr_t wParam, COPYDATASTRUCT *lParam)
{
    char path[4096], handled[4096];
    char *name;
    int waited;
    window w;
    if (Msg != WM_COPYDATA || lParam == NULL)
        return 0;
    if (!queue_message(hWnd, Msg, wParam, lParam->dwData, lParam->lpData, lParam->cbData, path, sizeof path))
        return 0;
    snprintf(handled, sizeof handled, "%s", path);
    name = strrchr(handled, '/') + 1;
    *name = 'd';
    for (waited = 0; waited < SEND_TIMEOUT_MS && (access(path, F_OK) == 0 || access(handled, F_OK) == 0); waited += 5) {
        if (!read_window(hWnd, &w))
            break;
        usleep(5000);
    }
    unlink(path);
    return 1;
}

int PostMessageA(HWND hWnd, uint32_t Msg, intptr_t wParam, intptr_t lParam)
{
    char path[4096];
    (void)lParam;
    return queue_message(hWnd, Msg, wParam, 0, NULL, 0, path, sizeof path);
}

/* Host side, for the stand-ins of the programs that own windows. */

HWND StubCreateWindow(const char *cls, HWND parent, int id, int visible,
                      int left, int top, int right, int bottom)
{
    char path[4096];
    long last = 0;
    FILE *f;
    window w;
    int fd;
    snprintf(path, sizeof path, "%s/next", stub_dir());
    fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return 0;
    flock(fd, LOCK_EX);
    f = fdopen(fd, "r+");
    if (fscanf(f, "%ld", &last) != 1)
        last = 0;
    rewind(f);
    fprintf(f, "%ld\n", last + 1);
    fflush(f);
    memset(&w, 0, sizeof w);
    w.pid = (int)getpid();
    w.parent = parent;
    w.id = id;
    w.visible = visible;
    w.rect.left = left;
    w.rect.top = top;
    w.rect.right = right;
    w.rect.bottom = bottom;
    snprintf(w.cls, sizeof w.cls, "%s", cls);
    write_window(last + 1, &w);
    fclose(f); /* also drops the lock */
    return last + 1;
}

int StubShowWindow(HWND hWnd, int visible)
{
    window w;
    if (!read_window(hWnd, &w))
        return 0;
    w.visible = visible;
    return write_window(hWnd, &w);
}

int StubDestroyWindow(HWND hWnd)
{
    char path[4096];
    window_path(path, sizeof path, hWnd);
    remove_messages(hWnd, 'm');
    remove_messages(hWnd, 'd');
    return unlink(path) == 0;
}

/* Ends the handling of the message taken last and takes the oldest queued message of hWnd:
   returns its data length, or -1 when there is none. */
int StubReceiveMessage(HWND hWnd, uint32_t *msg, intptr_t *wParam, intptr_t *dwData,
                       void *buffer, int bufferSize)
{
    char prefix[64], oldest[256] = "", path[4096], handled[4096];
    DIR *d;
    struct dirent *e;
    struct message m;
    FILE *f;
    int size;
    remove_messages(hWnd, 'd');
    d = opendir(stub_dir());
    if (d == NULL)
        return -1;
    snprintf(prefix, sizeof prefix, "m%ld.", (long)hWnd);
    while ((e = readdir(d)) != NULL) {
        if (strncmp(e->d_name, prefix, strlen(prefix)) == 0 &&
            (oldest[0] == '\0' || strcmp(e->d_name, oldest) < 0))
            snprintf(oldest, sizeof oldest, "%s", e->d_name);
    }
    closedir(d);
    if (oldest[0] == '\0')
        return -1;
    snprintf(path, sizeof path, "%s/%s", stub_dir(), oldest);
    oldest[0] = 'd';
    snprintf(handled, sizeof handled, "%s/%s", stub_dir(), oldest);
    if (rename(path, handled) != 0)
        return -1;
    f = fopen(handled, "rb");
    if (f == NULL || fread(&m, sizeof m, 1, f) != 1) {
        if (f != NULL)
            fclose(f);
        return -1;
    }
    size = m.cbData < bufferSize ? m.cbData : bufferSize;
    if (size > 0)
        size = (int)fread(buffer, 1, (size_t)size, f);
    fclose(f);
    *msg = m.msg;
    *wParam = (intptr_t)m.wParam;
    *dwData = (intptr_t)m.dwData;
    return size;
}
