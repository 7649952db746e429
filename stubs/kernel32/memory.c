/* Stand-in for Windows kernel32!GlobalMemoryStatusEx, which Mono does not have: fills the
 * MEMORYSTATUSEX layout that MemoryPolicy.GetTotalPhysicalMiB passes in from this machine's real
 * memory (sysconf), so the launcher's memory policy sees the true total. It is the only caller:
 * NativeLaunch declares its own import but never calls it. Mapped for TelraRix.exe
 * under Mono by the <dllmap> in TelraRix.exe.config beside it in the test output. */
#include <stdint.h>
#include <unistd.h>

typedef struct {
    uint32_t Length, Load;
    uint64_t TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtended;
} MemoryStatus;

int GlobalMemoryStatusEx(MemoryStatus *status)
{
    long pages = sysconf(_SC_PHYS_PAGES), free_pages = sysconf(_SC_AVPHYS_PAGES), page = sysconf(_SC_PAGESIZE);
    if (status == 0 || status->Length != sizeof(MemoryStatus) || pages <= 0 || page <= 0) return 0;
    status->TotalPhysical = (uint64_t)pages * (uint64_t)page;
    status->AvailablePhysical = free_pages > 0 ? (uint64_t)free_pages * (uint64_t)page : 0;
    status->Load = (uint32_t)(100 - status->AvailablePhysical * 100 / status->TotalPhysical);
    status->TotalPageFile = status->TotalPhysical;
    status->AvailablePageFile = status->AvailablePhysical;
    status->TotalVirtual = UINT64_C(0x7FFFFFFE0000);
    status->AvailableVirtual = status->TotalVirtual;
    status->AvailableExtended = 0;
    return 1;
}
