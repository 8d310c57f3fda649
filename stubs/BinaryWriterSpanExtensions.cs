// Stand-in for BinaryWriter.Write(ReadOnlySpan<byte>), which .NET Core has and which neither
// net48 nor the Polyfill package supplies; XactAnalyzer writes its WAV header tags with it.
namespace PixelBoarderStandalone;

internal static class BinaryWriterSpanExtensions
{
    internal static void Write(this BinaryWriter writer, ReadOnlySpan<byte> buffer) =>
        writer.Write(buffer.ToArray());
}
