/*
 * Checks that TryWrap frames a payload with the "MGRR" magic and puts an IEEE CRC-32 at the end.
 * TryUnwrapOrLegacy must return the payload, pass input without the magic through unchanged, and
 * refuse a cut or damaged envelope.
 */
using PelraNor.Format;

namespace PelraNor.Tests;

public class GraphRegionEnvelopeTests
{
    private static readonly byte[] Payload = [1, 2, 3, 4, 5];

    [Fact]
    public void Wrapped_payload_unwraps_and_carries_the_ieee_crc32()
    {
        var envelope = GraphRegionEnvelope.TryWrap(Payload).Ok();

        Assert.Equal("MGRR"u8.ToArray(), envelope[..4]);
        Assert.Equal(new byte[] { 0xF4, 0x99, 0x0B, 0x47 }, envelope[^4..]);
        Assert.Equal(Payload, GraphRegionEnvelope.TryUnwrapOrLegacy(envelope).Ok().ToArray());
    }

    [Fact]
    public void Input_without_the_magic_passes_through_as_legacy_data()
    {
        Assert.Equal(Payload, GraphRegionEnvelope.TryUnwrapOrLegacy(Payload).Ok().ToArray());
    }

    /// <summary>
    /// The 5-byte payload wraps to 19 bytes: a 10-byte head with the version at 4 and the length at
    /// 6, the payload at 10–14 and the CRC at 15–18. Byte 12 therefore damages the payload, and
    /// keeping 13 bytes cuts it.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 13, "truncated")]
    [InlineData(4, 0, 19, "version 0")]
    [InlineData(4, 2, 19, "version 2")]
    [InlineData(6, 4, 19, "length mismatch")]
    [InlineData(12, 0xFF, 19, "CRC32 mismatch")]
    public void Unwrap_refuses_a_damaged_envelope(int position, byte value, int keep, string expected)
    {
        var envelope = GraphRegionEnvelope.TryWrap(Payload).Ok();
        if (position >= 0)
        {
            envelope[position] = value;
        }

        Assert.Contains(expected, GraphRegionEnvelope.TryUnwrapOrLegacy(envelope[..keep]).Fails());
    }
}
