/*
 * Receives raw BGRA frames on standard input and hands the newest one to another process through
 * named shared memory, a mutex and two events. A background reader thread parses each frame and
 * stores a copy under frameLock. The main thread polls every 8 ms and opens the shared objects on
 * demand. When the receiver signals a request, or its header still has a zero width or height, the
 * main thread copies the stored frame and writes it into the shared block, flipped vertically and
 * converted to RGBA. The process ends once input closes or a frame header fails validation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal static class DorredexVirtualCameraBridge {
    /// <summary>
    /// The shared block starts with a header of this many bytes: capacity at offset 0, then the
    /// int32 fields written in TrySend. Pixel data starts right after it.
    /// </summary>
    private const int HeaderSize = 32;
    /// <summary>
    /// Each frame on standard input has a 16-byte header: magic, width, height and byte length,
    /// each an int32.
    /// </summary>
    private const int FrameHeaderSize = 16;
    private const int FrameMagic = 0x57435831;
    /// <summary>
    /// Largest accepted frame: 3840 × 2160 × 4 = 33,177,600 bytes.
    /// </summary>
    private const int MaxFrameBytes = 3840 * 2160 * 4;
    /// <summary>
    /// 66,355,200 bytes. This is the value written into the capacity field, and the data part of a
    /// newly created mapping is sized to it.
    /// </summary>
    private const int MaxSharedMemoryBytes = MaxFrameBytes * 2;
    private const uint Synchronize = 0x00100000;
    private const uint MutexModifyState = 0x00000001;
    private const uint EventModifyState = 0x00000002;
    private const uint FileMapWrite = 0x0002;
    private const uint WaitObject0 = 0x00000000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenMutex(uint desiredAccess, bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateMutex(IntPtr attributes, bool initialOwner, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateEvent(IntPtr attributes, bool manualReset, bool initialState, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenEvent(uint desiredAccess, bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenFileMapping(uint desiredAccess, bool inheritHandle, string name);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateFileMapping(
        IntPtr fileHandle,
        IntPtr attributes,
        uint protection,
        uint maximumSizeHigh,
        uint maximumSizeLow,
        string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr MapViewOfFile(
        IntPtr fileMapping,
        uint desiredAccess,
        uint offsetHigh,
        uint offsetLow,
        UIntPtr bytesToMap);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReleaseMutex(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEvent(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UnmapViewOfFile(IntPtr address);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// These five handles are opened together by EnsureConnection and released together by
    /// CloseConnection. A non-zero sharedView marks the set as complete.
    /// </summary>
    private static IntPtr mutex = IntPtr.Zero;
    private static IntPtr wantFrameEvent = IntPtr.Zero;
    private static IntPtr sentFrameEvent = IntPtr.Zero;
    private static IntPtr sharedFile = IntPtr.Zero;
    private static IntPtr sharedView = IntPtr.Zero;
    /// <summary>
    /// Used only by the reader thread, so it needs no lock.
    /// </summary>
    private static byte[] sourceBuffer = new byte[0];
    /// <summary>
    /// Guards latestFrame, latestWidth, latestHeight, latestByteLength and hasLatestFrame, which
    /// both threads access.
    /// </summary>
    private static readonly object frameLock = new object();
    private static byte[] latestFrame = new byte[0];
    /// <summary>
    /// Used only by the main thread. It is filled under frameLock, so the reader can replace
    /// latestFrame while a send is in progress.
    /// </summary>
    private static byte[] sendBuffer = new byte[0];
    private static int latestWidth = 0;
    private static int latestHeight = 0;
    private static int latestByteLength = 0;
    private static bool hasLatestFrame = false;
    /// <summary>
    /// Volatile so that the main loop sees the reader thread's final write.
    /// </summary>
    private static volatile bool inputClosed = false;

    public static int Main() {
        // Releases the mapped view and the handles when the process shuts down.
        AppDomain.CurrentDomain.ProcessExit += delegate {
            CloseConnection();
        };
        Console.Error.WriteLine("dorredex-camera-bridge-ready");
        // The reader is a background thread, so it does not keep the process alive once Main
        // returns.
        new Thread(ReadInputFrames) { IsBackground = true }.Start();

        while (!inputClosed) {
            SendLatestFrameIfRequested();
            Thread.Sleep(8);
        }
        // One last pass so a frame read just before input closed can still be delivered.
        SendLatestFrameIfRequested();
        return 0;
    }

    private static void ReadInputFrames() {
        var input = Console.OpenStandardInput();
        var frameHeader = new byte[FrameHeaderSize];
        try {
            // The loop ends at end of stream (ReadExact returns false) or on an invalid header.
            while (ReadExact(input, frameHeader, 0, frameHeader.Length)) {
                var magic = BitConverter.ToInt32(frameHeader, 0);
                var width = BitConverter.ToInt32(frameHeader, 4);
                var height = BitConverter.ToInt32(frameHeader, 8);
                var byteLength = BitConverter.ToInt32(frameHeader, 12);
                // The product is computed as long so that large dimensions cannot overflow int.
                // For example, 1920×1080 needs exactly 8,294,400 bytes. Any mismatch stops reading
                // entirely, and there is no resync.
                if (magic != FrameMagic || width <= 0 || height <= 0 || byteLength != (long)width * height * 4 || byteLength > MaxFrameBytes) {
                    Console.Error.WriteLine("dorredex-camera-bridge-invalid-frame");
                    break;
                }

                EnsureBuffers(byteLength);
                // If the stream ends partway through the pixels, the partial frame is dropped.
                if (!ReadExact(input, sourceBuffer, 0, byteLength)) {
                    break;
                }

                // Copying into latestFrame keeps sourceBuffer free for the next read without
                // holding the lock during I/O.
                lock (frameLock) {
                    if (latestFrame.Length != byteLength) {
                        latestFrame = new byte[byteLength];
                    }
                    Buffer.BlockCopy(sourceBuffer, 0, latestFrame, 0, byteLength);
                    latestWidth = width;
                    latestHeight = height;
                    latestByteLength = byteLength;
                    hasLatestFrame = true;
                }
            }
        } finally {
            inputClosed = true;
        }
    }

    private static void SendLatestFrameIfRequested() {
        if (!EnsureConnection()) {
            return;
        }

        // A zero-timeout wait tests the request event. If the event is auto-reset, a successful
        // test also clears it, which is why TrySend re-signals the event when it gives up.
        var receiverRequestedFrame = WaitForSingleObject(wantFrameEvent, 0) == WaitObject0;
        // A zero width or height in the shared header means no frame has been written yet, so the
        // first frame is pushed without a request.
        var receiverNeedsConfiguration = Marshal.ReadInt32(sharedView, 4) == 0 || Marshal.ReadInt32(sharedView, 8) == 0;
        if (!receiverRequestedFrame && !receiverNeedsConfiguration) {
            return;
        }

        int width;
        int height;
        int byteLength;
        byte[] frame;
        lock (frameLock) {
            // Nothing has been read yet, so there is nothing to send.
            if (!hasLatestFrame || latestByteLength <= 0) {
                return;
            }
            width = latestWidth;
            height = latestHeight;
            byteLength = latestByteLength;
            if (sendBuffer.Length != byteLength) {
                sendBuffer = new byte[byteLength];
            }
            Buffer.BlockCopy(latestFrame, 0, sendBuffer, 0, byteLength);
            frame = sendBuffer;
        }

        TrySend(width, height, byteLength, frame, receiverRequestedFrame);
    }

    private static unsafe void ConvertBgraToRgbaSharedMemory(byte[] source, IntPtr destination, int width, int height) {
        fixed (byte* sourcePointer = source) {
            var sourceWords = (uint*)sourcePointer;
            var destinationWords = (uint*)destination.ToPointer();
            for (var row = 0; row < height; row++) {
                // Rows are read bottom-up, so the image is flipped vertically. With height 3,
                // destination row 0 comes from source row 2.
                var sourceRow = sourceWords + ((height - 1 - row) * width);
                var destinationRow = destinationWords + (row * width);
                for (var column = 0; column < width; column++) {
                    var pixel = sourceRow[column];
                    // Each 32-bit pixel keeps bytes 1 and 3 and swaps bytes 0 and 2. For example,
                    // 0x80112233 becomes 0x80332211, which turns BGRA byte order into RGBA.
                    destinationRow[column] =
                        (pixel & 0xff00ff00) |
                        ((pixel & 0x000000ff) << 16) |
                        ((pixel & 0x00ff0000) >> 16);
                }
            }
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so the read loops. It returns false if the
    /// stream ends before count bytes arrive.
    /// </summary>
    private static bool ReadExact(Stream input, byte[] buffer, int offset, int count) {
        var totalRead = 0;
        while (totalRead < count) {
            var read = input.Read(buffer, offset + totalRead, count - totalRead);
            if (read <= 0) {
                return false;
            }
            totalRead += read;
        }
        return true;
    }

    /// <summary>
    /// Reallocates only when the frame size changes, so a steady stream reuses one array.
    /// </summary>
    private static void EnsureBuffers(int byteLength) {
        if (sourceBuffer.Length != byteLength) {
            sourceBuffer = new byte[byteLength];
        }
    }

    private static void TrySend(int width, int height, int byteLength, byte[] frame, bool receiverRequestedFrame) {
        // Offset 0 holds the receiver's capacity. Frames larger than it are skipped silently.
        var configuredCapacity = Marshal.ReadInt32(sharedView, 0);
        if (configuredCapacity < byteLength) {
            return;
        }

        // Any result other than WaitObject0 means the mutex was not taken, so nothing in the
        // shared block is touched. The wait is kept to 1 ms so the polling loop does not stall.
        var lockResult = WaitForSingleObject(mutex, 1);
        if (lockResult != WaitObject0) {
            // The earlier zero-timeout test consumed the request, so the event is re-signaled and
            // the next poll retries.
            if (receiverRequestedFrame) {
                SetEvent(wantFrameEvent);
            }
            return;
        }

        try {
            // Header fields are written before the pixels, all while the mutex is held. Offset 12
            // gets the width a second time.
            Marshal.WriteInt32(sharedView, 4, width);
            Marshal.WriteInt32(sharedView, 8, height);
            Marshal.WriteInt32(sharedView, 12, width);
            Marshal.WriteInt32(sharedView, 16, 0);
            Marshal.WriteInt32(sharedView, 20, 1);
            Marshal.WriteInt32(sharedView, 24, 0);
            Marshal.WriteInt32(sharedView, 28, 5000);
            // Pixels are converted straight into the shared block after the header, so the whole
            // write happens under the mutex.
            ConvertBgraToRgbaSharedMemory(frame, IntPtr.Add(sharedView, HeaderSize), width, height);
        } finally {
            ReleaseMutex(mutex);
        }

        // Tells the receiver that new data is ready.
        SetEvent(sentFrameEvent);
        // Clears any request that arrived during the write, so the same frame is not sent again
        // right away.
        WaitForSingleObject(wantFrameEvent, 0);
    }

    private static bool EnsureConnection() {
        if (sharedView != IntPtr.Zero) {
            return true;
        }

        // Releases handles left by an earlier attempt that failed partway, so every retry starts
        // from nothing.
        CloseConnection();

        // Each shared object is opened if it already exists and created otherwise, so the bridge
        // and the receiver can start in either order.
        mutex = OpenMutex(Synchronize | MutexModifyState, false, "UnityCapture_Mutx");
        if (mutex == IntPtr.Zero) {
            mutex = CreateMutex(IntPtr.Zero, false, "UnityCapture_Mutx");
        }
        if (mutex == IntPtr.Zero) {
            return false;
        }

        // The request event is created directly. For an existing name this opens the same object.
        wantFrameEvent = CreateEvent(IntPtr.Zero, false, false, "UnityCapture_Want");
        if (wantFrameEvent == IntPtr.Zero) {
            CloseConnection();
            return false;
        }

        sentFrameEvent = OpenEvent(EventModifyState, false, "UnityCapture_Sent");
        if (sentFrameEvent == IntPtr.Zero) {
            sentFrameEvent = CreateEvent(IntPtr.Zero, false, false, "UnityCapture_Sent");
        }
        if (sentFrameEvent == IntPtr.Zero) {
            CloseConnection();
            return false;
        }

        sharedFile = OpenFileMapping(FileMapWrite, false, "UnityCapture_Data");
        if (sharedFile == IntPtr.Zero) {
            sharedFile = CreateFileMapping(
                new IntPtr(-1),
                IntPtr.Zero,
                0x04,
                0,
                (uint)(MaxSharedMemoryBytes + HeaderSize),
                "UnityCapture_Data");
        }
        if (sharedFile == IntPtr.Zero) {
            CloseConnection();
            return false;
        }

        // A size of zero maps the whole mapping.
        sharedView = MapViewOfFile(sharedFile, FileMapWrite, 0, 0, UIntPtr.Zero);
        if (sharedView == IntPtr.Zero) {
            CloseConnection();
            return false;
        }

        // A capacity below one full frame is raised, so TrySend's capacity check passes for frames
        // up to MaxFrameBytes.
        if (Marshal.ReadInt32(sharedView, 0) < MaxFrameBytes) {
            Marshal.WriteInt32(sharedView, 0, MaxSharedMemoryBytes);
        }
        return true;
    }

    /// <summary>
    /// Releases in the reverse order of EnsureConnection and zeroes each field, so calling it twice
    /// or on a partial set is harmless.
    /// </summary>
    private static void CloseConnection() {
        if (sharedView != IntPtr.Zero) {
            UnmapViewOfFile(sharedView);
            sharedView = IntPtr.Zero;
        }
        if (sharedFile != IntPtr.Zero) {
            CloseHandle(sharedFile);
            sharedFile = IntPtr.Zero;
        }
        if (sentFrameEvent != IntPtr.Zero) {
            CloseHandle(sentFrameEvent);
            sentFrameEvent = IntPtr.Zero;
        }
        if (wantFrameEvent != IntPtr.Zero) {
            CloseHandle(wantFrameEvent);
            wantFrameEvent = IntPtr.Zero;
        }
        if (mutex != IntPtr.Zero) {
            CloseHandle(mutex);
            mutex = IntPtr.Zero;
        }
    }
}
