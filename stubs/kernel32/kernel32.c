/*
 * kernel32.c - stand-in for the Windows job-object calls of kernel32.dll.
 *
 * src/Signing/ValidatedSigningWorker.cs's ChildProcessJob puts the card worker
 * (VelriTia.exe --secure-sign-worker) into a Windows job object so the worker dies
 * with the program.  It P/Invokes four kernel32.dll functions:
 *
 *   IntPtr CreateJobObject(IntPtr attributes, string name)   CharSet.Unicode
 *   bool   SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length)
 *   bool   AssignProcessToJobObject(IntPtr job, IntPtr process)
 *   bool   CloseHandle(IntPtr handle)
 *
 * On Linux under Mono there is no job object, and Mono binds "kernel32.dll" to
 * its own binary, where these entry points do not exist (EntryPointNotFoundException).
 * This library is mapped in instead by a dllmap in VelriTia.exe.config:
 *
 *   <dllmap dll="i:kernel32.dll" os="!windows" target="libkernel32.so"/>
 *
 * Build: gcc -shared -fPIC -O2 -o libkernel32.so kernel32.c
 *
 * What it does: a job handle is a small allocated struct that remembers the limit
 * flags set through information class 9 (JOBOBJECT_EXTENDED_LIMIT_INFORMATION;
 * LimitFlags is the 32-bit value at offset 16 of its basic part) and the process
 * handle last assigned to it; CloseHandle frees it.  Return values are those of
 * Windows: a non-zero handle, TRUE (1) on success, FALSE (0) on failure.
 *
 * What it does NOT do: it does not kill the assigned process when the job is
 * closed (JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE, 0x2000).  On Mono Process.Handle is
 * not a pid but an opaque Mono handle, so there is nothing here to send a signal
 * to.  The worker still ends when the program closes its stdin or disposes it.
 *
 * CreateJobObjectW is the exported name: with CharSet.Unicode Mono looks up the
 * "W" name first.  The name argument (UTF-16) is ignored; jobs are anonymous.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define JOB_INFO_EXTENDED_LIMIT 9   /* JobObjectExtendedLimitInformation */
#define LIMIT_FLAGS_OFFSET 16       /* after two LARGE_INTEGERs (PerProcess/PerJob UserTimeLimit) */

typedef struct job {
    uint32_t limit_flags;   /* JOBOBJECT_BASIC_LIMIT_INFORMATION.LimitFlags, as set */
    void *process;          /* last process handle assigned (not a pid on Mono) */
    unsigned assigned;      /* how many times a process was assigned */
    struct job *next;       /* list of live jobs, so a foreign handle is never touched */
} job;

static job *jobs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Caller holds the lock. */
static job *find(void *handle)
{
    for (job *j = jobs; j; j = j->next)
        if (j == handle) return j;
    return NULL;
}

void *CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes; (void)name;
    job *j = calloc(1, sizeof *j);
    if (!j) return NULL;
    pthread_mutex_lock(&lock);
    j->next = jobs;
    jobs = j;
    pthread_mutex_unlock(&lock);
    return j;
}

int SetInformationJobObject(void *handle, int info_class, void *info, uint32_t length)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    job *j = find(handle);
    if (j && info) {
        if (info_class == JOB_INFO_EXTENDED_LIMIT) {
            if (length >= LIMIT_FLAGS_OFFSET + sizeof(uint32_t)) {
                memcpy(&j->limit_flags, (const char *)info + LIMIT_FLAGS_OFFSET, sizeof(uint32_t));
                ok = 1;
            }
        } else {
            ok = 1; /* other classes accepted and ignored */
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int AssignProcessToJobObject(void *handle, void *process)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    job *j = find(handle);
    if (j && process) {
        j->process = process;
        j->assigned++;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int CloseHandle(void *handle)
{
    pthread_mutex_lock(&lock);
    job **p = &jobs;
    while (*p && *p != handle) p = &(*p)->next;
    job *j = *p;
    if (j) *p = j->next;
    pthread_mutex_unlock(&lock);
    if (!j) return 0;   /* unknown or already closed handle: FALSE, as Windows */
    free(j);
    return 1;
}
