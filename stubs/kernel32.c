/*
 * Stand-in for the critical sections of Windows' kernel32.dll, built with gcc into
 * libkernel32.so so that TorviTia runs under Mono off Windows. It never goes into a Windows build.
 * The lock lives in CRITICAL_SECTION as Form1.cs declares it: LockCount is the lock word, and the
 * owning thread may enter again.
 */
#include <sched.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef struct
{
    void *DebugInfo;
    int64_t LockCount;
    int64_t RecursionCount;
    uint32_t OwningThread;
    uint32_t LockSemaphore;
    int32_t Reserved;
} CRITICAL_SECTION;

void InitializeCriticalSection(CRITICAL_SECTION *cs)
{
    memset(cs, 0, sizeof *cs);
}

void EnterCriticalSection(CRITICAL_SECTION *cs)
{
    uint32_t self = (uint32_t)syscall(SYS_gettid);
    if (__atomic_load_n(&cs->OwningThread, __ATOMIC_ACQUIRE) == self)
    {
        cs->RecursionCount++;
        return;
    }
    int64_t unlocked = 0;
    while (!__atomic_compare_exchange_n(&cs->LockCount, &unlocked, 1, 0, __ATOMIC_ACQUIRE, __ATOMIC_RELAXED))
    {
        unlocked = 0;
        sched_yield();
    }
    __atomic_store_n(&cs->OwningThread, self, __ATOMIC_RELEASE);
    cs->RecursionCount = 1;
}

void LeaveCriticalSection(CRITICAL_SECTION *cs)
{
    if (--cs->RecursionCount > 0) return;
    __atomic_store_n(&cs->OwningThread, 0, __ATOMIC_RELEASE);
    __atomic_store_n(&cs->LockCount, 0, __ATOMIC_RELEASE);
}
