// Stand-in for the LorrovexWire library, which no registry here serves: only the members that
// PelraNor calls, written from those calls.
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire
{
    /// <summary>
    /// Axis-aligned bounding box of a geometry.
    /// </summary>
    public readonly record struct LorrovexEnvelope(double MinX, double MaxX, double MinY, double MaxY);

    /// <summary>
    /// Kind of one column in a row body.
    /// </summary>
    public enum LorrovexCellKind
    {
        Int64,
        Float64,
        Utf8,
    }

    /// <summary>
    /// A row type: its columns in order.
    /// </summary>
    public sealed record LorrovexTypeDescriptor(ImmutableArray<LorrovexCellKind> Columns);

    /// <summary>
    /// One decoded cell: its column kind and its value (a long, a double or a string).
    /// </summary>
    public sealed record LorrovexCellValue(LorrovexCellKind Kind, object Value);

    /// <summary>
    /// Row body codec: each column in order, Int64 and Float64 as 8 bytes little-endian, Utf8 as a
    /// uint32 little-endian byte length and then the UTF-8 bytes.
    /// </summary>
    public static class LorrovexSlabV2Codec
    {
        public static Result<ImmutableArray<LorrovexCellValue>> TryDecodeRowBody(LorrovexTypeDescriptor type, ReadOnlySpan<byte> body)
        {
            ArgumentNullException.ThrowIfNull(type);
            var cells = ImmutableArray.CreateBuilder<LorrovexCellValue>(type.Columns.Length);
            var offset = 0;
            foreach (var kind in type.Columns)
            {
                var width = kind == LorrovexCellKind.Utf8 ? sizeof(uint) : sizeof(long);
                if (body.Length - offset < width)
                {
                    return Fail($"Row body truncated at {kind} column {cells.Count}.");
                }

                var field = body.Slice(offset, width);
                offset += width;
                switch (kind)
                {
                    case LorrovexCellKind.Int64:
                        cells.Add(new LorrovexCellValue(kind, BinaryPrimitives.ReadInt64LittleEndian(field)));
                        break;
                    case LorrovexCellKind.Float64:
                        cells.Add(new LorrovexCellValue(kind, BinaryPrimitives.ReadDoubleLittleEndian(field)));
                        break;
                    case LorrovexCellKind.Utf8:
                        var length = BinaryPrimitives.ReadUInt32LittleEndian(field);
                        if (length > (uint)(body.Length - offset))
                        {
                            return Fail($"Row body truncated in Utf8 column {cells.Count}.");
                        }

                        cells.Add(new LorrovexCellValue(kind, Encoding.UTF8.GetString(body.Slice(offset, (int)length))));
                        offset += (int)length;
                        break;
                    default:
                        return Fail($"Unsupported column kind {kind}.");
                }
            }

            if (offset != body.Length)
            {
                return Fail("Row body has trailing bytes.");
            }

            return Result.Success(cells.MoveToImmutable());
        }

        private static Result<ImmutableArray<LorrovexCellValue>> Fail(string message) =>
            Result.Error<ImmutableArray<LorrovexCellValue>>(new SlabError(message));

        private sealed record SlabError(string Message) : IError;
    }
}

namespace LorrovexWire.Hashing
{
    /// <summary>
    /// IEEE CRC-32, handed on to System.IO.Hashing.
    /// </summary>
    public static class LorrovexIeeeCrc32
    {
        public static uint Compute(ReadOnlySpan<byte> data) => System.IO.Hashing.Crc32.HashToUInt32(data);
    }
}
