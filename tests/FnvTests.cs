/*
 * Checks the 32-bit and 64-bit FNV-1 and FNV-1a hashes against fixed outputs and against plain
 * per-byte loops. The lengths 0 to 40 from Bytes run every block path through each overload. Other
 * tests cover subranges, null versus empty input, strings hashed as UTF-16 bytes, and the ASCII
 * variants with and without a byte-mapping table.
 */
using Ixrodor.DataFlow;
using System;
using System.Linq;
using System.Text;
using Xunit;

public class FnvTests
{
	// Plain per-byte loops, the definition of each hash.
	static long Ref64(byte[] data, bool xorFirst, long prime)
	{
		long h = FnvUtil64.FNV_offset_basis_64;
		foreach (var b in data)
			h = unchecked(xorFirst ? (h ^ b) * prime : (h * prime) ^ b);
		return h;
	}

	static int Ref32(byte[] data, bool xorFirst, int prime)
	{
		int h = FnvUtil.FNV_offset_basis_32;
		foreach (var b in data)
			h = unchecked(xorFirst ? (h ^ b) * prime : (h * prime) ^ b);
		return h;
	}

	static readonly long Prime64 = FnvUtil64.FNV_prime_64;
	static readonly int Prime32 = FnvUtil.FNV_prime_32;
	/// <summary>
	/// The ASCII variants must match a plain FNV-1a loop whose prime is the square of the usual
	/// one, wrapped; the block-path test checks this at every length.
	/// </summary>
	static readonly long AsciiPrime64 = unchecked(Prime64 * Prime64);
	static readonly int AsciiPrime32 = unchecked(Prime32 * Prime32);

	// Every length up to 40 takes each mix of 8-byte, 4-byte and trailing blocks.
	static byte[] Bytes(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 37 + 11)).ToArray();

	[Fact]
	public void PublishedVectors()
	{
		var a = Encoding.ASCII.GetBytes("a");
		var foobar = Encoding.ASCII.GetBytes("foobar");
		// Expected values above int.MaxValue or long.MaxValue are written as unsigned hex and cast
		// with unchecked.
		Assert.Equal(0x050c5d7e, FnvUtil.FNV_1(a));
		Assert.Equal(0x31f0b262, FnvUtil.FNV_1(foobar));
		Assert.Equal(unchecked((int)0xe40c292c), FnvUtil.FNV_1a(a));
		Assert.Equal(unchecked((int)0xbf9cf968), FnvUtil.FNV_1a(foobar));
		Assert.Equal(unchecked((long)0xaf63bd4c8601b7be), FnvUtil64.FNV_1(a));
		Assert.Equal(0x340d8765a4dda9c2, FnvUtil64.FNV_1(foobar));
		Assert.Equal(unchecked((long)0xaf63dc4c8601ec8c), FnvUtil64.FNV_1a(a));
		Assert.Equal(unchecked((long)0x85944171f73967e8), FnvUtil64.FNV_1a(foobar));
	}

	[Fact]
	public void EveryBlockPathMatchesThePlainLoop()
	{
		for (int n = 0; n <= 40; n++)
		{
			var data = Bytes(n);
			Assert.Equal(Ref64(data, false, Prime64), FnvUtil64.FNV_1(data));
			Assert.Equal(Ref64(data, true, Prime64), FnvUtil64.FNV_1a(data));
			// An ArraySegment over the whole array must hash the same as the array itself.
			Assert.Equal(Ref64(data, true, Prime64), FnvUtil64.FNV_1a(new ArraySegment<byte>(data)));
			Assert.Equal(Ref64(data, true, AsciiPrime64), FnvUtil64.FNV_1a_Ascii(data));
			Assert.Equal(Ref32(data, false, Prime32), FnvUtil.FNV_1(data));
			Assert.Equal(Ref32(data, true, Prime32), FnvUtil.FNV_1a(data));
			Assert.Equal(Ref32(data, true, Prime32), FnvUtil.FNV_1a(new ArraySegment<byte>(data)));
			Assert.Equal(Ref32(data, true, AsciiPrime32), FnvUtil.FNV_1a_Ascii(data));
		}
	}

	[Fact]
	public void SubrangesHashOnlyTheirBytes()
	{
		var data = Bytes(30);
		var middle = data.Skip(5).Take(19).ToArray();
		// Offset 5 and count 19 cover bytes 5 to 23, so the result must equal the hash of a copy
		// of just those bytes.
		Assert.Equal(FnvUtil64.FNV_1(middle), FnvUtil64.FNV_1(data, 5, 19));
		Assert.Equal(FnvUtil64.FNV_1a(middle), FnvUtil64.FNV_1a(new ArraySegment<byte>(data, 5, 19)));
		Assert.Equal(FnvUtil.FNV_1a_Ascii(middle), FnvUtil.FNV_1a_Ascii(new ArraySegment<byte>(data, 5, 19)));
	}

	[Fact]
	public void NullHashesToZeroAndEmptyToTheOffsetBasis()
	{
		// Null gives 0, while empty input gives the offset basis, since no byte alters the
		// starting value.
		Assert.Equal(0, FnvUtil64.FNV_1((byte[])null));
		Assert.Equal(0, FnvUtil64.FNV_1a((string)null));
		Assert.Equal(0, FnvUtil.FNV_1a((char[])null));
		Assert.Equal(0, FnvUtil.FNV_1a_Ascii(default(ArraySegment<byte>)));
		Assert.Equal(FnvUtil64.FNV_offset_basis_64, FnvUtil64.FNV_1a(""));
		Assert.Equal(FnvUtil64.FNV_offset_basis_64, FnvUtil64.FNV_1(new byte[0]));
		Assert.Equal(FnvUtil.FNV_offset_basis_32, FnvUtil.FNV_1a(new char[0]));
		// The second argument is the mapping table. With empty data even an empty table is
		// accepted, unlike the 255-byte table refused below.
		Assert.Equal(FnvUtil.FNV_offset_basis_32, FnvUtil.FNV_1a_Ascii(new byte[0], new byte[0]));
	}

	[Fact]
	public void StringsAndCharArraysHashTheirUtf16Bytes()
	{
		var s = "Ixrodor 録画 tvtest!";
		var bytes = Encoding.Unicode.GetBytes(s);
		Assert.Equal(FnvUtil64.FNV_1a(bytes), FnvUtil64.FNV_1a(s));
		Assert.Equal(FnvUtil64.FNV_1a(bytes), FnvUtil64.FNV_1a(s.ToCharArray()));
		Assert.Equal(FnvUtil.FNV_1a(bytes), FnvUtil.FNV_1a(s));
		Assert.Equal(FnvUtil.FNV_1a(bytes), FnvUtil.FNV_1a(s.ToCharArray()));
		// Char index 8 with length 2 selects the two CJK characters. Their UTF-16 bytes,
		// little-endian as Encoding.Unicode writes them, must hash the same.
		Assert.Equal(FnvUtil64.FNV_1a(Encoding.Unicode.GetBytes("録画")), FnvUtil64.FNV_1a(s, 8, 2));
		Assert.Equal(FnvUtil.FNV_1a(Encoding.Unicode.GetBytes("録画")), FnvUtil.FNV_1a(s.ToCharArray(), 8, 2));
	}

	[Fact]
	public void AsciiProjectionMapsEachByteFirst()
	{
		var identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
		// Through identity, every byte maps to itself, so the hash must match the plain ASCII
		// hash. Through lower, letters map to lower case, so texts that differ only in case hash
		// alike.
		var lower = identity.Select(b => (byte)char.ToLowerInvariant((char)b)).ToArray();
		for (int n = 0; n <= 20; n++)
		{
			var data = Bytes(n);
			Assert.Equal(FnvUtil64.FNV_1a_Ascii(data), FnvUtil64.FNV_1a_Ascii(data, identity));
			Assert.Equal(FnvUtil.FNV_1a_Ascii(data), FnvUtil.FNV_1a_Ascii(data, identity));
		}
		var upper = Encoding.ASCII.GetBytes("TVTEST Channel 27");
		var mixed = Encoding.ASCII.GetBytes("tvtest CHANNEL 27");
		Assert.Equal(FnvUtil64.FNV_1a_Ascii(upper, lower), FnvUtil64.FNV_1a_Ascii(mixed, lower));
		Assert.Equal(FnvUtil.FNV_1a_Ascii(new ArraySegment<byte>(upper), lower), FnvUtil.FNV_1a_Ascii(mixed, lower));
		Assert.NotEqual(FnvUtil64.FNV_1a_Ascii(upper), FnvUtil64.FNV_1a_Ascii(mixed));
		// The table must have an entry for every one of the 256 byte values; a 255-entry table
		// throws.
		Assert.Throws<ArgumentException>(() => FnvUtil64.FNV_1a_Ascii(upper, new byte[255]));
	}
}
