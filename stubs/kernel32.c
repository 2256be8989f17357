/*
 * Stand-in for the twelve kernel32.dll calls that src/Program.cs makes, for machines without
 * Windows. Built as out/libkernel32.dll.so, which .NET loads for "kernel32.dll" when
 * LD_LIBRARY_PATH names out/.
 *
 * Each named object is a POSIX shared memory object "/" + name. A mutex or an event holds a
 * process-shared lock, condition and state: a signalled event or a free mutex has state 1, and a
 * wait that succeeds takes it back to 0, which makes every event auto-reset. Every handle holds a
 * shared flock on its object, so an object whose lock can be taken exclusively has no handle left:
 * the last CloseHandle removes its name, and an Open or Create that finds such a leftover of ended
 * processes removes it first. Opening, creating and closing are serialized by a flock on /dev/shm.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

struct sync {
    pthread_mutex_t lock;
    pthread_cond_t signalled;
    int state;
};

struct handle {
    int fd;
    char *name;
    struct sync *sync;
};

struct view {
    void *address;
    size_t size;
    struct view *next;
};

static struct view *views;

static int lock_all(void) {
    int all = open("/dev/shm", O_RDONLY);
    flock(all, LOCK_EX);
    return all;
}

/* A state below 0 asks for a file mapping of the given size, else for a mutex or an event. */
static void *open_object(const char *name, int create, off_t size, int state) {
    char path[256];
    snprintf(path, sizeof path, "/%s", name);
    int all = lock_all();
    int fd = shm_open(path, O_RDWR, 0);
    if (fd >= 0 && flock(fd, LOCK_EX | LOCK_NB) == 0) {
        shm_unlink(path);
        close(fd);
        fd = -1;
    }
    int fresh = fd < 0 && create;
    if (fresh) {
        fd = shm_open(path, O_RDWR | O_CREAT | O_EXCL, 0666);
        ftruncate(fd, state < 0 ? size : (off_t)sizeof(struct sync));
    }
    struct handle *handle = NULL;
    if (fd >= 0) {
        flock(fd, LOCK_SH);
        handle = calloc(1, sizeof *handle);
        handle->fd = fd;
        handle->name = strdup(path);
        if (state >= 0) {
            handle->sync = mmap(NULL, sizeof(struct sync), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
            if (fresh) {
                pthread_mutexattr_t lockAttributes;
                pthread_mutexattr_init(&lockAttributes);
                pthread_mutexattr_setpshared(&lockAttributes, PTHREAD_PROCESS_SHARED);
                pthread_mutex_init(&handle->sync->lock, &lockAttributes);
                pthread_condattr_t conditionAttributes;
                pthread_condattr_init(&conditionAttributes);
                pthread_condattr_setpshared(&conditionAttributes, PTHREAD_PROCESS_SHARED);
                pthread_cond_init(&handle->sync->signalled, &conditionAttributes);
                handle->sync->state = state;
            }
        }
    }
    close(all);
    return handle;
}

void *OpenMutex(unsigned desiredAccess, int inheritHandle, const char *name) {
    return open_object(name, 0, 0, 0);
}

void *CreateMutex(void *attributes, int initialOwner, const char *name) {
    return open_object(name, 1, 0, !initialOwner);
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name) {
    return open_object(name, 1, 0, initialState != 0);
}

void *OpenEvent(unsigned desiredAccess, int inheritHandle, const char *name) {
    return open_object(name, 0, 0, 0);
}

void *OpenFileMapping(unsigned desiredAccess, int inheritHandle, const char *name) {
    return open_object(name, 0, 0, -1);
}

void *CreateFileMapping(void *fileHandle, void *attributes, unsigned protection, unsigned maximumSizeHigh,
                        unsigned maximumSizeLow, const char *name) {
    return open_object(name, 1, (off_t)maximumSizeHigh << 32 | maximumSizeLow, -1);
}

void *MapViewOfFile(void *fileMapping, unsigned desiredAccess, unsigned offsetHigh, unsigned offsetLow,
                    size_t bytesToMap) {
    struct handle *handle = fileMapping;
    struct stat status;
    if (bytesToMap == 0 && fstat(handle->fd, &status) == 0) {
        bytesToMap = status.st_size;
    }
    void *address = mmap(NULL, bytesToMap, PROT_READ | PROT_WRITE, MAP_SHARED, handle->fd,
                         (off_t)offsetHigh << 32 | offsetLow);
    if (address == MAP_FAILED) {
        return NULL;
    }
    struct view *view = malloc(sizeof *view);
    *view = (struct view){address, bytesToMap, views};
    views = view;
    return address;
}

/* 0 when the event was signalled or the mutex free, and taken; 0x102 when the time ran out. */
unsigned WaitForSingleObject(void *handle, unsigned milliseconds) {
    struct sync *sync = ((struct handle *)handle)->sync;
    struct timespec end;
    clock_gettime(CLOCK_REALTIME, &end);
    long nanoseconds = end.tv_nsec + milliseconds % 1000 * 1000000L;
    end.tv_sec += milliseconds / 1000 + nanoseconds / 1000000000L;
    end.tv_nsec = nanoseconds % 1000000000L;
    pthread_mutex_lock(&sync->lock);
    int waited = 0;
    while (!sync->state && waited == 0) {
        waited = milliseconds == 0xFFFFFFFF ? pthread_cond_wait(&sync->signalled, &sync->lock)
                                            : pthread_cond_timedwait(&sync->signalled, &sync->lock, &end);
    }
    unsigned result = sync->state ? 0 : 0x102;
    sync->state = 0;
    pthread_mutex_unlock(&sync->lock);
    return result;
}

int SetEvent(void *handle) {
    struct sync *sync = ((struct handle *)handle)->sync;
    pthread_mutex_lock(&sync->lock);
    sync->state = 1;
    pthread_cond_signal(&sync->signalled);
    pthread_mutex_unlock(&sync->lock);
    return 1;
}

int ReleaseMutex(void *handle) {
    return SetEvent(handle);
}

int UnmapViewOfFile(void *address) {
    for (struct view **view = &views; *view; view = &(*view)->next) {
        if ((*view)->address == address) {
            struct view *unmapped = *view;
            *view = unmapped->next;
            munmap(address, unmapped->size);
            free(unmapped);
            return 1;
        }
    }
    return 0;
}

int CloseHandle(void *handle) {
    struct handle *closed = handle;
    int all = lock_all();
    if (flock(closed->fd, LOCK_EX | LOCK_NB) == 0) {
        shm_unlink(closed->name);
    }
    if (closed->sync) {
        munmap(closed->sync, sizeof(struct sync));
    }
    close(closed->fd);
    free(closed->name);
    free(closed);
    close(all);
    return 1;
}
