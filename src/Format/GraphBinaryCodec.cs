using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// Internal little-endian binary helpers shared by graph container codecs.
/// </summary>
internal static class GraphBinaryCodec
{
    /// <summary>
    /// Writes an unsigned 16-bit value in little-endian byte order.
    /// </summary>
    /// <param name="stream">
    /// Destination stream.
    /// </param>
    /// <param name="value">
    /// Value to encode.
    /// </param>
    internal static void WriteUInt16(Stream stream, ushort value)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Writes an unsigned 32-bit value in little-endian byte order.
    /// </summary>
    /// <param name="stream">
    /// Destination stream.
    /// </param>
    /// <param name="value">
    /// Value to encode.
    /// </param>
    internal static void WriteUInt32(Stream stream, uint value)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Writes an unsigned 64-bit value in little-endian byte order.
    /// </summary>
    /// <param name="stream">
    /// Destination stream.
    /// </param>
    /// <param name="value">
    /// Value to encode.
    /// </param>
    internal static void WriteUInt64(Stream stream, ulong value)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Reads an unsigned 16-bit value and advances <paramref name="offset"/>.
    /// </summary>
    /// <param name="source">
    /// Backing byte span.
    /// </param>
    /// <param name="offset">
    /// Offset advanced past the consumed bytes on success.
    /// </param>
    /// <param name="truncatedMessage">
    /// Error text returned when the buffer is truncated.
    /// </param>
    /// <returns>
    /// The decoded value when sufficient bytes are available.
    /// </returns>
    internal static Result<ushort> TryReadUInt16(
        ReadOnlySpan<byte> source,
        ref int offset,
        string truncatedMessage)
    {
        // The sum is done in int, so an offset within two of int.MaxValue wraps negative and
        // passes this check; callers must keep offsets well below that.
        if (offset + 2 > source.Length)
        {
            return Result.Error<ushort>(GraphErrors.Format(truncatedMessage));
        }

        // The offset advances only on success, so a failed read leaves the caller's position
        // unchanged.
        var value = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset, 2));
        offset += 2;
        return Result.Success(value);
    }

    /// <summary>
    /// Reads an unsigned 32-bit value and advances <paramref name="offset"/>.
    /// </summary>
    /// <param name="source">
    /// Backing byte span.
    /// </param>
    /// <param name="offset">
    /// Offset advanced past the consumed bytes on success.
    /// </param>
    /// <param name="truncatedMessage">
    /// Error text returned when the buffer is truncated.
    /// </param>
    /// <returns>
    /// The decoded value when sufficient bytes are available.
    /// </returns>
    internal static Result<uint> TryReadUInt32(
        ReadOnlySpan<byte> source,
        ref int offset,
        string truncatedMessage)
    {
        if (offset + 4 > source.Length)
        {
            return Result.Error<uint>(GraphErrors.Format(truncatedMessage));
        }

        var value = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
        offset += 4;
        return Result.Success(value);
    }

    /// <summary>
    /// Reads an unsigned 64-bit value and advances <paramref name="offset"/>.
    /// </summary>
    /// <param name="source">
    /// Backing byte span.
    /// </param>
    /// <param name="offset">
    /// Offset advanced past the consumed bytes on success.
    /// </param>
    /// <param name="truncatedMessage">
    /// Error text returned when the buffer is truncated.
    /// </param>
    /// <returns>
    /// The decoded value when sufficient bytes are available.
    /// </returns>
    internal static Result<ulong> TryReadUInt64(
        ReadOnlySpan<byte> source,
        ref int offset,
        string truncatedMessage)
    {
        if (offset + 8 > source.Length)
        {
            return Result.Error<ulong>(GraphErrors.Format(truncatedMessage));
        }

        var value = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(offset, 8));
        offset += 8;
        return Result.Success(value);
    }

    /// <summary>
    /// Writes a UTF-8 string with a leading unsigned 16-bit byte-length prefix.
    /// </summary>
    /// <param name="stream">
    /// Destination stream.
    /// </param>
    /// <param name="value">
    /// String value stored as UTF-8 on the wire.
    /// </param>
    /// <param name="truncateMessage">
    /// Error text used when the UTF-8 payload exceeds 65535 bytes.
    /// </param>
    /// <returns>
    /// Success when encoding completes.
    /// </returns>
    internal static Result TryWriteUtf8(Stream stream, string value, string truncateMessage)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(value);

        // The limit applies to the UTF-8 byte count, not the character count; a string of 30000
        // three-byte characters takes 90000 bytes and is rejected.
        var bytes = Encoding.UTF8.GetBytes(value);
        // On rejection nothing has been written, so the stream holds no partial prefix or payload.
        if (bytes.Length > ushort.MaxValue)
        {
            return Result.Error(GraphErrors.Format(truncateMessage));
        }

        // The cast is lossless because the check above keeps the length at 65535 or below.
        WriteUInt16(stream, (ushort)bytes.Length);
        stream.Write(bytes);
        return Result.Success();
    }

    /// <summary>
    /// Writes a UTF-8 string with a leading unsigned 16-bit byte-length prefix.
    /// </summary>
    /// <param name="stream">
    /// Destination stream.
    /// </param>
    /// <param name="value">
    /// String value stored as UTF-8 on the wire.
    /// </param>
    /// <returns>
    /// Success when encoding completes.
    /// </returns>
    internal static Result TryWriteUtf8(Stream stream, string value)
    {
        return TryWriteUtf8(stream, value, "UTF-8 value exceeds uint16 length.");
    }

    /// <summary>
    /// Reads a UTF-8 string encoded with a leading unsigned 16-bit byte-length prefix.
    /// </summary>
    /// <param name="source">
    /// Backing byte span.
    /// </param>
    /// <param name="offset">
    /// Current read offset.
    /// </param>
    /// <param name="lengthTruncatedMessage">
    /// Error used when the length prefix is incomplete.
    /// </param>
    /// <param name="payloadTruncatedMessage">
    /// Error used when the payload is shorter than declared.
    /// </param>
    /// <returns>
    /// Decoded string on success.
    /// </returns>
    internal static Result<string> TryReadUtf8(
        ReadOnlySpan<byte> source,
        ref int offset,
        string lengthTruncatedMessage,
        string payloadTruncatedMessage)
    {
        // A failed length read leaves the offset untouched, while a failed payload read leaves it
        // just past the two-byte prefix.
        var lengthResult = TryReadUInt16(source, ref offset, lengthTruncatedMessage);
        if (!lengthResult.IsSuccess(out var length, out var error))
        {
            return Result.Error<string>(error!);
        }

        // A zero length is valid and yields an empty string without reading any payload bytes.
        if (offset + length > source.Length)
        {
            return Result.Error<string>(GraphErrors.Format(payloadTruncatedMessage));
        }

        // Invalid UTF-8 sequences are replaced during decoding rather than reported as an error.
        var text = Encoding.UTF8.GetString(source.Slice(offset, length));
        offset += length;
        return Result.Success(text);
    }

    /// <summary>
    /// Reads a UTF-8 string encoded with a leading unsigned 16-bit byte-length prefix.
    /// </summary>
    /// <param name="source">
    /// Backing byte span.
    /// </param>
    /// <param name="offset">
    /// Current read offset.
    /// </param>
    /// <returns>
    /// Decoded string on success.
    /// </returns>
    internal static Result<string> TryReadUtf8(ReadOnlySpan<byte> source, ref int offset)
    {
        return TryReadUtf8(
            source,
            ref offset,
            "UTF-8 length truncated.",
            "UTF-8 payload truncated.");
    }
}
