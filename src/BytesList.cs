using System;
using System.Collections.Generic;

namespace FF.Common
{
    /// <summary>
    /// The byte sink of every serialization: each Add copies its slice, so the scratch buffer
    /// behind it can be reused, and ToArray and Count hand the bytes on.
    /// </summary>
    public class BytesList : List<byte>
    {
        public void Add(byte[] buffer, int index, int count)
        {
            AddRange(new ArraySegment<byte>(buffer, index, count));
        }

        public void AddAll(BytesList other)
        {
            AddRange(other);
        }
    }
}
