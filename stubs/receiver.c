/*
 * Stand-in for the virtual camera's receiver, the capture filter on Windows that takes the frames
 * src/Program.cs writes. Built with kernel32.c into out/receiver.
 *
 * receiver COUNT [FILE] asks for COUNT frames, one after another: it signals the event that
 * Program.cs polls for a request, waits up to 5000 ms for the one it sets when a frame is written,
 * then, holding the mutex, prints the eight ints of the 32-byte header and writes the pixels that
 * follow it to FILE as a PAM image. A wait that runs out prints "no frame".
 */
#include <stdio.h>
#include <stdlib.h>

void *CreateMutex(void *attributes, int initialOwner, const char *name);
void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name);
void *CreateFileMapping(void *fileHandle, void *attributes, unsigned protection, unsigned maximumSizeHigh,
                        unsigned maximumSizeLow, const char *name);
void *MapViewOfFile(void *fileMapping, unsigned desiredAccess, unsigned offsetHigh, unsigned offsetLow,
                    size_t bytesToMap);
unsigned WaitForSingleObject(void *handle, unsigned milliseconds);
int SetEvent(void *handle);
int ReleaseMutex(void *handle);
int UnmapViewOfFile(void *address);
int CloseHandle(void *handle);

int main(int argc, char **argv) {
    int count = argc > 1 ? atoi(argv[1]) : 1;
    // The same names and mapping size as EnsureConnection, so either side may start first.
    void *mutex = CreateMutex(NULL, 0, "UnityCapture_Mutx");
    void *wantFrameEvent = CreateEvent(NULL, 0, 0, "UnityCapture_Want");
    void *sentFrameEvent = CreateEvent(NULL, 0, 0, "UnityCapture_Sent");
    void *sharedFile = CreateFileMapping((void *)-1, NULL, 0x04, 0, 32 + 3840 * 2160 * 4 * 2, "UnityCapture_Data");
    int *header = MapViewOfFile(sharedFile, 0x0002, 0, 0, 0);
    for (int frame = 0; frame < count; frame++) {
        SetEvent(wantFrameEvent);
        if (WaitForSingleObject(sentFrameEvent, 5000) != 0) {
            printf("no frame\n");
            continue;
        }
        WaitForSingleObject(mutex, 0xFFFFFFFF);
        printf("%d %d %d %d %d %d %d %d\n", header[0], header[1], header[2], header[3], header[4], header[5],
               header[6], header[7]);
        if (argc > 2) {
            FILE *file = fopen(argv[2], "wb");
            fprintf(file, "P7\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n", header[1],
                    header[2]);
            fwrite(header + 8, 4, (size_t)header[1] * header[2], file);
            fclose(file);
        }
        ReleaseMutex(mutex);
    }
    UnmapViewOfFile(header);
    CloseHandle(sharedFile);
    CloseHandle(sentFrameEvent);
    CloseHandle(wantFrameEvent);
    CloseHandle(mutex);
    return 0;
}
