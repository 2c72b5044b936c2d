/* Stand-in for the Windows sound device's waveOut calls (winmm.dll), not the real device: it accepts
   every call, plays nothing, and marks each written buffer done so the caller's wait ends. */
#include <stdint.h>
#include <stddef.h>

typedef struct
{
    void *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    void *dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    void *reserved;
} WAVEHDR;

#define WHDR_DONE 0x00000001u
#define WHDR_PREPARED 0x00000002u

static int device;

int waveOutOpen(void **hwo, uint32_t id, const void *format, void *callback, void *instance, uint32_t flags)
{
    (void)id; (void)format; (void)callback; (void)instance; (void)flags;
    if (hwo) *hwo = &device;
    return 0;
}

int waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    (void)hwo; (void)size;
    if (!hdr) return 11;
    hdr->dwFlags = (hdr->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return 0;
}

int waveOutWrite(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    (void)hwo; (void)size;
    if (!hdr) return 11;
    hdr->dwFlags |= WHDR_DONE;
    return 0;
}

int waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    (void)hwo; (void)size;
    if (hdr) hdr->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutReset(void *hwo) { (void)hwo; return 0; }
int waveOutClose(void *hwo) { (void)hwo; return 0; }
