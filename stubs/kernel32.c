/*
 * Stand-in for the six kernel32.dll file-mapping functions that SharedMem calls, for Mono on
 * Linux, where kernel32.dll resolves to the process's own symbols: preload the built
 * libkernel32.so with LD_PRELOAD. Named mappings are POSIX shared memory objects, so processes
 * that use one name share its bytes. Each handle holds a shared flock on its descriptor; whoever
 * closes the last handle, or opens a name that nobody holds, removes the object, so a mapping
 * lives only while some handle to it is open, as on Windows.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_ADDRESS 487
#define FILE_MAP_WRITE 2

typedef struct {
    int fd;
    char name[256];
} handle_t;

/* A mapped view, so UnmapViewOfFile knows its length. */
typedef struct view {
    void *addr;
    size_t len;
    struct view *next;
} view_t;

static __thread int last_error;
static view_t *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

/* The object's name: a slash, then the mapping's name with path separators replaced. */
static void object_name(const char *name, char *out) {
    snprintf(out, 256, "/%s", name);
    for (char *c = out + 1; *c; c++)
        if (*c == '/' || *c == '\\')
            *c = '_';
}

static void *fail(int error) {
    last_error = error;
    return NULL;
}

static handle_t *new_handle(int fd, const char *name) {
    handle_t *h = malloc(sizeof(handle_t));
    h->fd = fd;
    strcpy(h->name, name);
    last_error = 0;
    return h;
}

void *OpenFileMapping(uint32_t access, int inherit, const char *name) {
    char obj[256];
    object_name(name, obj);
    int fd = shm_open(obj, (access & FILE_MAP_WRITE) ? O_RDWR : O_RDONLY, 0);
    if (fd < 0)
        return fail(ERROR_FILE_NOT_FOUND);
    if (flock(fd, LOCK_EX | LOCK_NB) == 0) {
        /* Nobody holds it: left over from a process that ended without closing. */
        shm_unlink(obj);
        close(fd);
        return fail(ERROR_FILE_NOT_FOUND);
    }
    flock(fd, LOCK_SH);
    return new_handle(fd, obj);
}

void *CreateFileMapping(intptr_t file, int attributes, uint32_t protection, uint32_t size_high,
                        uint32_t size_low, const char *name) {
    char obj[256];
    off_t size = ((off_t)size_high << 32) | size_low;
    if (size == 0)
        return fail(ERROR_INVALID_PARAMETER);
    object_name(name, obj);
    int fd = shm_open(obj, O_RDWR | O_CREAT, 0600);
    if (fd < 0)
        return fail(errno);
    flock(fd, LOCK_SH);
    struct stat st;
    if (fstat(fd, &st) == 0 && st.st_size == 0 && ftruncate(fd, size) != 0) {
        close(fd);
        return fail(errno);
    }
    return new_handle(fd, obj);
}

void *MapViewOfFile(handle_t *h, uint32_t access, uint32_t offset_high, uint32_t offset_low,
                    uint32_t bytes) {
    struct stat st;
    if (h == NULL || fstat(h->fd, &st) != 0)
        return fail(ERROR_INVALID_HANDLE);
    int prot = (access & FILE_MAP_WRITE) ? PROT_READ | PROT_WRITE : PROT_READ;
    void *view = mmap(NULL, st.st_size, prot, MAP_SHARED, h->fd, 0);
    if (view == MAP_FAILED)
        return fail(errno);
    view_t *v = malloc(sizeof(view_t));
    v->addr = view;
    v->len = st.st_size;
    pthread_mutex_lock(&views_lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&views_lock);
    last_error = 0;
    return view;
}

int UnmapViewOfFile(void *addr) {
    pthread_mutex_lock(&views_lock);
    view_t **p = &views;
    while (*p != NULL && (*p)->addr != addr)
        p = &(*p)->next;
    view_t *v = *p;
    if (v != NULL)
        *p = v->next;
    pthread_mutex_unlock(&views_lock);
    if (v == NULL) {
        fail(ERROR_INVALID_ADDRESS);
        return 0;
    }
    munmap(v->addr, v->len);
    free(v);
    last_error = 0;
    return 1;
}

int CloseHandle(handle_t *h) {
    if (h == NULL) {
        fail(ERROR_INVALID_HANDLE);
        return 0;
    }
    /* Only the last holder gets the exclusive lock. */
    if (flock(h->fd, LOCK_EX | LOCK_NB) == 0)
        shm_unlink(h->name);
    close(h->fd);
    free(h);
    last_error = 0;
    return 1;
}

int GetLastError(void) {
    return last_error;
}
