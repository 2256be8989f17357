using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ProgramTests {
    private const int FrameMagic = 0x57435831;
    private const string FrameAHeader = "66355200 2 2 2 0 1 0 5000\n";
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/out"));
    // Four different BGRA pixels, top row first.
    private static readonly byte[] FrameA = Frame(FrameMagic, 2, 2, 16, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 });
    // The same pixels as R,G,B,A, bottom row first.
    private static readonly byte[] FrameARgba = { 11, 10, 9, 12, 15, 14, 13, 16, 3, 2, 1, 4, 7, 6, 5, 8 };

    [Fact]
    public void FrameReachesTheReceiverAsFlippedRgba() {
        var (output, file, error, exitCode) = Run(FrameA);
        Assert.Equal(FrameAHeader, output);
        Assert.Equal(FrameARgba, file[^16..]);
        Assert.Contains("dorredex-camera-bridge-ready", error);
        Assert.Equal(0, exitCode);
    }

    [Theory]
    [InlineData(0x31584357, 1, 1, 4, 4, true)] // another magic
    [InlineData(FrameMagic, 1, 1, 8, 8, true)] // byte length is not width*height*4
    [InlineData(FrameMagic, 3841, 2160, 3841 * 2160 * 4, 0, true)] // larger than 3840x2160
    [InlineData(FrameMagic, 0x40000001, 1, 4, 4, true)] // width*height*4 wraps to 4 in 32 bits
    [InlineData(FrameMagic, 1, 1, 4, 2, false)] // cut short by the end of input
    public void NothingAfterABadHeaderOrACutFrameIsSent(int magic, int width, int height, int byteLength, int pixelBytes, bool invalid) {
        var (output, file, error, exitCode) = Run(FrameA.Concat(Frame(magic, width, height, byteLength, new byte[pixelBytes])).ToArray());
        Assert.Equal(FrameAHeader, output);
        Assert.Equal(FrameARgba, file[^16..]);
        Assert.Equal(invalid, error.Contains("dorredex-camera-bridge-invalid-frame"));
        Assert.Equal(0, exitCode);
    }

    private static byte[] Frame(int magic, int width, int height, int byteLength, byte[] pixels) {
        return new[] { magic, width, height, byteLength }.SelectMany(BitConverter.GetBytes).Concat(pixels).ToArray();
    }

    /// <summary>
    /// Starts the receiver stand-in for one frame, then the program with the whole input, and
    /// waits for both: the receiver's output and file, and the program's standard error and exit code.
    /// </summary>
    private static (string Output, byte[] File, string Error, int ExitCode) Run(byte[] input) {
        var file = Path.GetTempFileName();
        Process Start(string command, params string[] arguments) {
            var info = new ProcessStartInfo(command, arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["LD_LIBRARY_PATH"] = Stubs;
            return Process.Start(info);
        }
        var receiver = Start(Path.Combine(Stubs, "receiver"), "1", file);
        var program = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll"));
        program.StandardInput.BaseStream.Write(input);
        program.StandardInput.Close();
        var error = program.StandardError.ReadToEnd();
        program.WaitForExit();
        var output = receiver.StandardOutput.ReadToEnd();
        receiver.WaitForExit();
        var image = File.ReadAllBytes(file);
        File.Delete(file);
        return (output, image, error, program.ExitCode);
    }
}
