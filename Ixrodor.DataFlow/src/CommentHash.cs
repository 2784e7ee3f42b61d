/*
 * Builds a 128-bit identity for a comment from two 64-bit FNV-1a chains. h1 mixes the article
 * key's board name and name. h2 is seeded with the comment number (or 1) and then takes in each
 * Body element and each Data element, in that order. Equality compares both halves.
 */
using System;

namespace Ixrodor.DataFlow
{
    public struct CommentHash : IEquatable<CommentHash>
    {
        public readonly long h1;
        public readonly long h2;

        public CommentHash(ArticleKey articleKey, Comment c, bool useNumber)
        {
            long h1 = FnvUtil64.FNV_prime_64 * FnvUtil64.FNV_1a(articleKey.BoardName) ^ FnvUtil64.FNV_1a(articleKey.Name);
            long h2 = unchecked(FnvUtil64.FNV_offset_basis_64 * (useNumber ? c.Number : 1));
            foreach (var s in c.Body)
            {
                h2 = h2 * FnvUtil64.FNV_prime_64 ^ FnvUtil64.FNV_1a(s);
            }
            foreach (var s in c.Data)
            {
                h2 = h2 * FnvUtil64.FNV_prime_64 ^ FnvUtil64.FNV_1a(s);
            }
            this.h1 = h1;
            this.h2 = h2;
        }

        public bool Equals(CommentHash other)
        {
            return other.h2 == h2 && other.h1 == h1;
        }
        public override bool Equals(object obj)
        {
            if (!(obj is CommentHash))
                return false;
            return Equals((CommentHash)obj);
        }

        public override int GetHashCode()
        {
            // Folds the 128 bits to 32 by xoring the two halves and then xoring the upper and
            // lower 32 bits of that result.
            var v = unchecked((ulong)(h1 ^ h2));
            return unchecked((int)(v >> 32) ^ (int)v);
        }
    }
}
