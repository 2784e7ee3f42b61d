/*
 * Computes Fowler–Noll–Vo hashes in 64-bit (FnvUtil64) and 32-bit (FnvUtil) widths over byte
 * arrays, array segments, strings, char arrays and raw pointers. The managed overloads settle null
 * and empty input, pin the data and pass a pointer and a byte count to a pointer core. The core
 * consumes bytes in unrolled blocks and finishes the tail with the same per-byte step, so its
 * result matches a plain byte-by-byte loop. All multiplications rely on wrapping integer overflow.
 * The Ascii variants fold each byte as a UTF-16 char with a zero high byte, optionally mapping
 * bytes through a 256-entry table first.
 */
using System;
using System.Runtime.CompilerServices;

namespace Ixrodor.DataFlow
{
    /// <summary>
    /// The 64-bit family returns the signed reinterpretation of the unsigned FNV value. The
    /// one-argument overloads return 0 for null input, while empty non-null input yields the offset
    /// basis, so a missing buffer and an empty one hash differently.
    /// </summary>
    public static class FnvUtil64
    {
        /// <summary>
        /// The FNV (Fowler-Noll-Vo) hash algorithm extends each octet using multiplication by the prime
        ///            number FNV_prime_64 = 2**40 + 2**8 + 0xb3
        ///            The magnitude is, respectively, 1099511628211.
        /// </summary>
        public const long FNV_prime_64 = 1099511628211;
        /// <summary>
        /// Equals FNV_prime_64 squared modulo 2^64. One multiply by it per byte equals the FNV-1a
        /// steps for that byte followed by a zero byte: ((h ^ b) * P ^ 0) * P = (h ^ b) * P².
        /// </summary>
        private const long FNV_prime_64_SQ = 956575116354345;

        /// <summary>
        /// The FNV (Fowler-Noll-Vo) hash algorithm's FNV_offset_basis_64 value is
        ///            14695981039346656037 which is equivalent to -3750763034362895579 if
        ///            treated as a signed 64-bit value.
        /// </summary>
        public const long FNV_offset_basis_64 = -3750763034362895579;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1(byte[] buf)
        {
            if (buf == null) return 0;
            return FNV_1(buf, 0, buf.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1(byte[] buf, int startIndex, int count)
        {
            // The zero-count check comes before pinning because &buf[startIndex] on an empty array
            // throws IndexOutOfRangeException even when nothing would be read.
            if (count == 0)
            {
                return buf != null ? FNV_offset_basis_64 : 0;
            }
            // The element access range-checks only startIndex. The caller must keep startIndex +
            // count within buf, because the pointer core reads count bytes with no bounds checks.
            fixed (byte* p = &buf[startIndex])
            {
                return FNV_1(p, count);
            }
        }

        /// <summary>
        /// Uses FNV-1 order: each byte first multiplies the hash by the prime, then is xored in. A
        /// null pointer is accepted only with length 0 and then returns 0, while a non-null pointer
        /// with length 0 returns the offset basis.
        /// </summary>
        public static unsafe long FNV_1(byte* p, int len)
        {
            if (p == null){
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            long hash = FNV_offset_basis_64;
            // Eight bytes per iteration, then at most one four-byte block, then a tail of up to
            // three bytes, so 13 bytes run as 8 + 4 + 1. The split does not change the result
            // because every byte gets the same step.
            while (len >= 8)
            {
                hash = FNV_1(hash, p);
                p += 8;
                len -= 8;
            }
            // Consumes one four-byte block, leaving fewer than four bytes for the switch.
            if (len >= 4)
            {
                hash *= FNV_prime_64;
                hash ^= *p;
                hash *= FNV_prime_64;
                hash ^= p[1];
                hash *= FNV_prime_64;
                hash ^= p[2];
                hash *= FNV_prime_64;
                hash ^= p[3];

                p += 4;
                len -= 4;
            }

            // Folds the remaining bytes in the same multiply-then-xor order. When the length was a
            // multiple of four, nothing remains and the hash returns unchanged.
            switch (len)
            {
                case 4:
                    return ((((hash * FNV_prime_64) ^ *p) * FNV_prime_64 ^ p[1]) * FNV_prime_64 ^ p[2]) * FNV_prime_64 ^ p[3];
                case 3:
                    return (((hash * FNV_prime_64) ^ *p) * FNV_prime_64 ^ p[1]) * FNV_prime_64 ^ p[2];
                case 2:
                    return ((hash * FNV_prime_64) ^ *p) * FNV_prime_64 ^ p[1];
                case 1:
                    return (hash * FNV_prime_64) ^ *p;
            }

            return hash;
        }

        /// <summary>
        /// Advances the hash over exactly eight bytes, p[0] to p[7]. It is called only while at
        /// least eight bytes remain.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe long FNV_1(long code, byte* p)
        {
            code = (code * FNV_prime_64) ^ *p;
            code = (code * FNV_prime_64) ^ p[1];
            code = (code * FNV_prime_64) ^ p[2];
            code = (code * FNV_prime_64) ^ p[3];
            code = (code * FNV_prime_64) ^ p[4];
            code = (code * FNV_prime_64) ^ p[5];
            code = (code * FNV_prime_64) ^ p[6];
            return ((code) * FNV_prime_64) ^ p[7];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1a(byte[] buf)
        {
            if (buf == null) return 0;
            return FNV_1a(buf, 0, buf.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(byte[] buf, int startIndex, int count)
        {
            if (count == 0)
            {
                return buf != null ? FNV_offset_basis_64 : 0;
            }
            fixed (byte* p = &buf[startIndex])
            {
                return FNV_1a(p, count);
            }
        }
        /// <summary>
        /// A default segment has a null Array and Count 0 and hashes to 0, while an empty segment
        /// over a real array hashes to the offset basis. Indexing at Offset checks only the start
        /// position, as in the array overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(ArraySegment<byte> segment)
        {
            if (segment.Count == 0)
            {
                return segment.Array != null ? FNV_offset_basis_64 : 0;
            }
            fixed (byte* p = &segment.Array[segment.Offset])
            {
                return FNV_1a(p, segment.Count);
            }
        }
        /// <summary>
        /// Uses FNV-1a order: xor each byte in, then multiply, so every non-empty hash ends with a
        /// multiplication. For the single byte 0x41 the result is (basis ^ 0x41) * prime.
        /// </summary>
        public static unsafe long FNV_1a(byte* p, int len)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            long hash = FNV_offset_basis_64;
            while (len >= 8)
            {
                hash = FNV_1a(hash, p);
                p += 8;
                len -= 8;
            }

            // One four-byte block in xor-then-multiply order, leaving 0 to 3 bytes.
            if (len >= 4)
            {
                hash = (hash ^ *p) * FNV_prime_64;
                hash = (hash ^ p[1]) * FNV_prime_64;
                hash = (hash ^ p[2]) * FNV_prime_64;
                hash = (hash ^ p[3]) * FNV_prime_64;

                p += 4;
                len -= 4;
            }

            // Each case unrolls the same xor-then-multiply step, so a 15-byte input runs 8 + 4 and
            // then case 3.
            switch (len)
            {
                case 3:
                    return ((((hash ^ *p) * FNV_prime_64) ^ p[1]) * FNV_prime_64 ^ p[2]) * FNV_prime_64;
                case 2:
                    return (((hash ^ *p) * FNV_prime_64) ^ p[1]) * FNV_prime_64;
                case 1:
                    return ((hash ^ *p)) * FNV_prime_64;
            }

            return hash;
        }
        /// <summary>
        /// Eight-byte unrolled step for the loop above; returns the hash after p[7].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe long FNV_1a(long code, byte* p)
        {
            code = (code ^ *p) * FNV_prime_64;
            code = (code ^ p[1]) * FNV_prime_64;
            code = (code ^ p[2]) * FNV_prime_64;
            code = (code ^ p[3]) * FNV_prime_64;
            code = (code ^ p[4]) * FNV_prime_64;
            code = (code ^ p[5]) * FNV_prime_64;
            code = (code ^ p[6]) * FNV_prime_64;
            return ((code ^ p[7]) * FNV_prime_64);
        }
        /// <summary>
        /// Hashes the string's UTF-16 code units as raw memory bytes, two per char, in the
        /// machine's byte order. On little-endian platforms "A" is hashed as the bytes 0x41, 0x00.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(string s)
        {
            if (s == null) return 0;
            return FNV_1a(s, 0, s.Length);
        }
        /// <summary>
        /// startIndex and charCount count chars, not bytes. The caller must keep startIndex +
        /// charCount within the string, since no bounds are checked past this point.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(string s, int startIndex, int charCount)
        {
            if (charCount == 0)
            {
                return s != null ? FNV_offset_basis_64 : 0;
            }
            fixed (char* p = s)
            {
                // Adding startIndex to a char pointer moves 2 bytes per char before the cast, and
                // the byte length is twice the char count.
                return FNV_1a((byte*)(p + startIndex), charCount * 2);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(char[] s)
        {
            if (s == null) return 0;
            return FNV_1a(s, 0, s.Length);
        }
        /// <summary>
        /// Reads the same memory layout as the string overload, so a char array and a string
        /// holding the same chars hash equally.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a(char[] s, int startIndex, int charCount)
        {
            if (charCount == 0)
            {
                return s != null ? FNV_offset_basis_64 : 0;
            }
            fixed (char* p = s)
            {
                return FNV_1a((byte*)(p + startIndex), charCount * 2);
            }
        }
        
        /// <summary>
        /// Hashes each byte as if it were a char with a zero high byte. On little-endian platforms
        /// an ASCII byte array therefore gives the same value as FNV_1a on the matching string, and
        /// bytes above 0x7F act like chars U+0080 to U+00FF.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1a_Ascii(byte[] s)
        {
            if (s == null) return 0;
            return FNV_1a_Ascii(s, 0, s.Length);
        }

        /// <summary>
        /// Forwards the segment's parts; a default segment becomes a null array with count 0 and
        /// yields 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1a_Ascii(ArraySegment<byte> s)
        {
            return FNV_1a_Ascii(s.Array, s.Offset, s.Count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a_Ascii(byte[] s, int startIndex, int count)
        {
            if (count == 0)
            {
                return s != null ? FNV_offset_basis_64 : 0;
            }
            fixed (byte* p2 = &s[startIndex])
            {
                return FNV_1a_Ascii(p2, count);
            }
        }
        /// <summary>
        /// Takes four bytes per loop and then up to three more. Each byte costs one multiply by
        /// FNV_prime_64_SQ instead of two by the prime. A 6-byte input runs one block and then case
        /// 2.
        /// </summary>
        public static unsafe long FNV_1a_Ascii(byte* p, int len)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            long code = FNV_offset_basis_64;
            while (len >= 4)
            {
                code = FNV_1a_Ascii(code, p);
                len -= 4;
                p += 4;
            }
            // Tail of up to three bytes, each with the single squared-prime multiply.
            switch (len)
            {
                case 3:
                    return ((((code ^ *p) * FNV_prime_64_SQ) ^ p[1])
                        * FNV_prime_64_SQ ^ p[2]) * FNV_prime_64_SQ;
                case 2:
                    return (((code ^ *p) * FNV_prime_64_SQ) ^ p[1])
                        * FNV_prime_64_SQ;
                case 1:
                    return ((code ^ *p)) * FNV_prime_64_SQ;
            }
            return code;
        }
        
        /// <summary>
        /// Four-byte step for the loop above.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe long FNV_1a_Ascii(long code, byte* p)
        {
            code = (code ^ *p) * FNV_prime_64_SQ;
            code = (code ^ p[1]) * FNV_prime_64_SQ;
            code = (code ^ p[2]) * FNV_prime_64_SQ;
            code = (code ^ p[3]) * FNV_prime_64_SQ;
            return code;
        }
        
        /// <summary>
        /// Each byte is first replaced by projection[byte] and then hashed as in the plain Ascii
        /// overload, so bytes mapped to the same value hash alike.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1a_Ascii(byte[] s, byte[] projection)
        {
            if (s == null) return 0;
            return FNV_1a_Ascii(s, 0, s.Length, projection);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long FNV_1a_Ascii(ArraySegment<byte> s, byte[] projection)
        {
            return FNV_1a_Ascii(s.Array, s.Offset, s.Count, projection);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe long FNV_1a_Ascii(byte[] s, int startIndex, int count, byte[] projection)
        {
            if (count == 0)
            {
                return s != null ? FNV_offset_basis_64 : 0;
            }

            // This check runs after the empty return, so empty input needs no table. With at least
            // 256 entries, every byte value 0–255 indexes inside the table. A null projection with
            // non-empty input throws NullReferenceException here.
            if (projection.Length < 256) throw new ArgumentException();
            fixed (byte* projectionp = projection)
            {
                fixed (byte* p2 = &s[startIndex])
                {
                    return FNV_1a_Ascii(p2, count, projectionp);
                }
            }
        }
        /// <summary>
        /// Nothing checks the projection pointer here; it must point to at least 256 readable bytes
        /// for the lookups to stay in range.
        /// </summary>
        public static unsafe long FNV_1a_Ascii(byte* p, int len, byte* projection)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            long code = FNV_offset_basis_64;
            while (len >= 4)
            {
                code = FNV_1a_Ascii(code, p, projection);
                len -= 4;
                p += 4;
            }
            // Tail of up to three bytes, each mapped through the table before the xor.
            switch (len)
            {
                case 3:
                    return ((((code ^ projection[*p]) * FNV_prime_64_SQ) ^ projection[p[1]])
                        * FNV_prime_64_SQ ^ projection[p[2]])* FNV_prime_64_SQ;
                case 2:
                    return (((code ^ projection[*p]) * FNV_prime_64_SQ) ^ projection[p[1]])
                        * FNV_prime_64_SQ;
                case 1:
                    return ((code ^ projection[*p])) * FNV_prime_64_SQ;
            }
            return code;
        }
        /// <summary>
        /// Four-byte mapped step for the loop above.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe long FNV_1a_Ascii(long code, byte* p, byte* projection)
        {
            code = (code ^ projection[*p]) * FNV_prime_64_SQ;
            code = (code ^ projection[p[1]]) * FNV_prime_64_SQ;
            code = (code ^ projection[p[2]]) * FNV_prime_64_SQ;
            code = (code ^ projection[p[3]]) * FNV_prime_64_SQ;
            return code;
        }
    }

    /// <summary>
    /// The 32-bit family mirrors FnvUtil64 with int arithmetic, the 32-bit prime and offset basis,
    /// and FNV_prime_32_SQ for the Ascii methods. Null and empty input follow the same rule: 0 for
    /// null, offset basis for empty.
    /// </summary>
    public static class FnvUtil
    {
        public const int FNV_prime_32 = 16777619;
        public const long FNV_prime_64 = 1099511628211;
        /// <summary>
        /// The wider FNV parameters are held as decimal strings because they exceed every built-in
        /// integer type.
        /// </summary>
        public const string FNV_prime_128 = "309485009821345068724781371";
        public const string FNV_prime_256 = "374144419156711147060143317175368453031918731002211";
        public const string FNV_prime_512 =
            "35835915874844867368919076489095108449946327955754392558399825615420669938882575126094039892345713852759";
        public const string FNV_prime_1024 =
            "5016456510113118655434598811035278955030765345404790744303017523831112055108147451509157692220295382716162651878526895249385292291816524375083746691371804094271873160484737966720260389217684476157468082573";

        /// <summary>
        /// Signed form of the 32-bit offset basis 2166136261.
        /// </summary>
        public const int FNV_offset_basis_32 = -2128831035;
        public const long FNV_offset_basis_64 = -3750763034362895579;
        public const string FNV_offset_basis_128 = "144066263297769815596495629667062367629";
        public const string FNV_offset_basis_256 = "100029257958052580907070968620625704837092796014241193945225284501741471925557";
        public const string FNV_offset_basis_512 = "9659303129496669498009435400716310466090418745672637896108374329434462657994582932197716438449813051892206539805784495328239340083876191928701583869517785";
        public const string FNV_offset_basis_1024 = "14197795064947621068722070641403218320880622795441933960878474914617582723252296732303717722150864096521202355549365628174669108571814760471015076148029755969804077320157692458563003215304957150157403644460363550505412711285966361610267868082893823963790439336411086884584107735010676915";

        /// <summary>
        /// FNV_prime_32 squared modulo 2^32, used like FNV_prime_64_SQ: one multiply per byte
        /// stands for that byte followed by a zero byte.
        /// </summary>
        private const int FNV_prime_32_SQ = 637696617;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1(byte[] buf)
        {
            if (buf == null) return 0;
            return FNV_1(buf, 0, buf.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1(byte[] buf, int startIndex, int count)
        {
            if (count == 0)
            {
                return buf != null ? FNV_offset_basis_32 : 0;
            }
            fixed (byte* p = &buf[startIndex])
            {
                return FNV_1(p, count);
            }
        }

        /// <summary>
        /// Same block layout as the 64-bit FNV_1: an eight-byte loop, one four-byte block, then up
        /// to three tail bytes in multiply-then-xor order.
        /// </summary>
        public static unsafe int FNV_1(byte* p, int len)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            int hash = FNV_offset_basis_32;
            while (len >= 8)
            {
                hash = FNV_1(hash, p);
                p += 8;
                len -= 8;
            }
            if (len >= 4)
            {
                hash *= FNV_prime_32;
                hash ^= *p;
                hash *= FNV_prime_32;
                hash ^= p[1];
                hash *= FNV_prime_32;
                hash ^= p[2];
                hash *= FNV_prime_32;
                hash ^= p[3];

                p += 4;
                len -= 4;
            }

            // Only 0 to 3 bytes can remain here; with none left the hash returns as it stands.
            switch (len)
            {
                case 3:
                    return (((hash * FNV_prime_32) ^ *p) * FNV_prime_32 ^ p[1]) * FNV_prime_32 ^ p[2];
                case 2:
                    return ((hash * FNV_prime_32) ^ *p) * FNV_prime_32 ^ p[1];
                case 1:
                    return (hash * FNV_prime_32) ^ *p;
            }

            return hash;
        }

        /// <summary>
        /// Eight-byte FNV-1 step on an int hash.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe int FNV_1(int code, byte* p)
        {
            code = (code * FNV_prime_32) ^ *p;
            code = (code * FNV_prime_32) ^ p[1];
            code = (code * FNV_prime_32) ^ p[2];
            code = (code * FNV_prime_32) ^ p[3];
            code = (code * FNV_prime_32) ^ p[4];
            code = (code * FNV_prime_32) ^ p[5];
            code = (code * FNV_prime_32) ^ p[6];
            return ((code) * FNV_prime_32) ^ p[7];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a(byte[] buf)
        {
            if (buf == null) return 0;
            return FNV_1a(buf, 0, buf.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a(byte[] buf, int startIndex, int count)
        {
            if (count == 0)
            {
                return buf != null ? FNV_offset_basis_32 : 0;
            }

            fixed (byte* p = &buf[startIndex])
            {
                return FNV_1a(p, count);
            }
        }
        /// <summary>
        /// Follows the same segment rule as the 64-bit overload: a null Array with Count 0 gives 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a(ArraySegment<byte> segment)
        {
            if (segment.Count == 0)
            {
                return segment.Array != null ? FNV_offset_basis_32 : 0;
            }
            fixed (byte* p = &segment.Array[segment.Offset])
            {
                return FNV_1a(p, segment.Count);
            }
        }
        /// <summary>
        /// 32-bit FNV-1a core. An empty non-null range returns FNV_offset_basis_32 because no loop
        /// or case runs.
        /// </summary>
        public static unsafe int FNV_1a(byte* p, int len)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            int hash = FNV_offset_basis_32;
            while (len >= 8)
            {
                hash = FNV_1a(hash, p);
                p += 8;
                len -= 8;
            }

            if (len >= 4)
            {
                hash = (hash ^ *p) * FNV_prime_32;
                hash = (hash ^ p[1]) * FNV_prime_32;
                hash = (hash ^ p[2]) * FNV_prime_32;
                hash = (hash ^ p[3]) * FNV_prime_32;

                p += 4;
                len -= 4;
            }

            switch (len)
            {
                case 3:
                    return (((hash ^ *p) * FNV_prime_32 ^ p[1]) * FNV_prime_32 ^ p[2]) * FNV_prime_32;
                case 2:
                    return ((hash ^ *p) * FNV_prime_32 ^ p[1]) * FNV_prime_32;
                case 1:
                    return (hash ^ *p) * FNV_prime_32;
            }

            return hash;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe int FNV_1a(int code, byte* p)
        {
            code = (code ^ *p) * FNV_prime_32;
            code = (code ^ p[1]) * FNV_prime_32;
            code = (code ^ p[2]) * FNV_prime_32;
            code = (code ^ p[3]) * FNV_prime_32;
            code = (code ^ p[4]) * FNV_prime_32;
            code = (code ^ p[5]) * FNV_prime_32;
            code = (code ^ p[6]) * FNV_prime_32;
            return ((code ^ p[7]) * FNV_prime_32);
        }

        /// <summary>
        /// Same UTF-16 byte hashing as the 64-bit string overload, so for ASCII text it agrees with
        /// FNV_1a_Ascii on little-endian platforms.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a(string s)
        {
            if (s == null) return 0;
            return FNV_1a(s, 0, s.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a(string s, int startIndex, int charCount)
        {
            if (charCount == 0)
            {
                return s != null ? FNV_offset_basis_32 : 0;
            }
            fixed (char* p = s)
            {
                return FNV_1a((byte*)(p + startIndex), charCount * 2);
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a(char[] s)
        {
            if (s == null) return 0;
            return FNV_1a(s, 0, s.Length);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a(char[] s, int startIndex, int charCount)
        {
            if (charCount == 0)
            {
                return s != null ? FNV_offset_basis_32 : 0;
            }
            fixed (char* p = s)
            {
                return FNV_1a((byte*)(p + startIndex), charCount * 2);
            }
        }

        /// <summary>
        /// 32-bit Ascii hash with one multiply by FNV_prime_32_SQ per byte and four bytes per loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a_Ascii(byte[] s)
        {
            if (s == null) return 0;
            return FNV_1a_Ascii(s, 0, s.Length);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a_Ascii(ArraySegment<byte> s)
        {
            return FNV_1a_Ascii(s.Array, s.Offset, s.Count);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a_Ascii(byte[] s, int startIndex, int count)
        {
            if (count == 0)
            {
                return s != null ? FNV_offset_basis_32 : 0;
            }
            fixed (byte* p2 = &s[startIndex])
            {
                return FNV_1a_Ascii(p2, count);
            }
        }
        public static unsafe int FNV_1a_Ascii(byte* p, int len)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            int code = FNV_offset_basis_32;
            while (len >= 4)
            {
                code = FNV_1a_Ascii(code, p);
                len -= 4;
                p += 4;
            }
            switch (len)
            {
                case 3:
                    return ((((code ^ *p) * FNV_prime_32_SQ) ^ p[1])
                        * FNV_prime_32_SQ ^ p[2]) * FNV_prime_32_SQ;
                case 2:
                    return (((code ^ *p) * FNV_prime_32_SQ) ^ p[1])
                        * FNV_prime_32_SQ;
                case 1:
                    return ((code ^ *p)) * FNV_prime_32_SQ;
            }
            return code;
        }

        /// <summary>
        /// Four-byte step; the product for the last byte is returned directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe int FNV_1a_Ascii(int code, byte* p)
        {
            code = (code ^ *p) * FNV_prime_32_SQ;
            code = (code ^ p[1]) * FNV_prime_32_SQ;
            code = (code ^ p[2]) * FNV_prime_32_SQ;

            return  ((code ^ p[3]) * FNV_prime_32_SQ);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a_Ascii(byte[] s, byte[] projection)
        {
            if (s == null) return 0;
            return FNV_1a_Ascii(s, 0, s.Length, projection);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int FNV_1a_Ascii(ArraySegment<byte> s, byte[] projection)
        {
            return FNV_1a_Ascii(s.Array, s.Offset, s.Count, projection);
        }

        /// <summary>
        /// A projection shorter than 256 entries is rejected only when there are bytes to hash.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FNV_1a_Ascii(byte[] s, int startIndex, int count, byte[] projection)
        {
            if (count == 0)
            {
                return s != null ? FNV_offset_basis_32 : 0;
            }

            if (projection.Length < 256) throw new ArgumentException();
            fixed (byte* projectionp = projection)
            {
                fixed (byte* p2 = &s[startIndex])
                {
                    return FNV_1a_Ascii(p2, count, projectionp);
                }
            }
        }
        /// <summary>
        /// Mapped 32-bit core. The projection pointer must reach 256 bytes, since nothing checks it
        /// here.
        /// </summary>
        public static unsafe int FNV_1a_Ascii(byte* p, int len, byte* projection)
        {
            if (p == null)
            {
                if (len != 0) throw new ArgumentNullException();
                return 0;
            }
            int code = FNV_offset_basis_32;
            while (len >= 4)
            {
                code = FNV_1a_Ascii(code, p, projection);
                len -= 4;
                p += 4;
            }
            switch (len)
            {
                case 3:
                    return ((((code ^ projection[*p]) * FNV_prime_32_SQ) ^ projection[p[1]])
                        * FNV_prime_32_SQ ^ projection[p[2]]) * FNV_prime_32_SQ;
                case 2:
                    return (((code ^ projection[*p]) * FNV_prime_32_SQ) ^ projection[p[1]])
                        * FNV_prime_32_SQ;
                case 1:
                    return ((code ^ projection[*p])) * FNV_prime_32_SQ;
            }
            return code;
        }
        /// <summary>
        /// Four-byte mapped step on an int hash.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static unsafe int FNV_1a_Ascii(int code, byte* p, byte* projection)
        {
            code = (code ^ projection[*p]) * FNV_prime_32_SQ;
            code = (code ^ projection[p[1]]) * FNV_prime_32_SQ;
            code = (code ^ projection[p[2]]) * FNV_prime_32_SQ;
            return ((code ^ projection[p[3]]) * FNV_prime_32_SQ);
        }
    }
}
