/*
 * Ordinal, case-ignoring string equality for hashed collections; two nulls are equal.
 */
using System;
using System.Collections.Generic;

namespace Cyvotro.Common.Util.Comparers
{
    /// <summary>
    /// String equality ignoring case (ordinal).
    /// </summary>
    public class CaseInsensitiveComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(x, y);
        }

        public int GetHashCode(string obj)
        {
            // OrdinalIgnoreCase.GetHashCode throws on null, so null hashes to 0 here.
            return obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
        }
    }
}
