/*
 * Identifies a value kind on the wire: either a built-in raw kind from RawProtoExID or a numbered
 * message type. Equality and hashing use only the number and the raw flag and ignore HasSize,
 * which lets instances serve as keys in MessageMapping and the schema cache.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    public class ProtoExID
    {
        /// <summary>
        /// NULL is the non-raw ID 0, so ProtoExID.Create(0) compares equal to it and also prints as
        /// NULL.
        /// </summary>
        public static readonly ProtoExID NULL = new ProtoExID() {
            id = 0,
            raw = false,
            hasSize=true
        };

        private int id;
        private bool hasSize;
        private bool raw;

        private ProtoExID() { }
        /// <summary>
        /// 创建内建的ProtoExID
        /// </summary>
        /// <param name="rawID">内建ID标识</param>
        /// <returns>ProtoExID的实例</returns>
        public static ProtoExID Create(RawProtoExID rawID)
        {
            return new ProtoExID() {
                id = RawProtoExIDs.GetID(rawID),
                hasSize = RawProtoExIDs.HasSize(rawID),
                raw = true
            };
        }
        /// <summary>
        /// 创建自定义的ProtoExID
        /// </summary>
        /// <param name="id">自定义ID标识</param>
        /// <returns>ProtoExID的实例</returns>
        public static ProtoExID Create(int id)
        {
            return new ProtoExID() {
                id = id,
                hasSize = true,
                raw = false
            };
        }

        public int ID {
            get {
                return id;
            }
        }

        public bool HasSize {
            get {
                return hasSize;
            }
        }

        public bool Raw {
            get {
                return raw;
            }
        }

        /// <summary>
        /// Valid only for raw IDs, where the number is the RawProtoExID value.
        /// </summary>
        public RawProtoExID RawProtoExID {
            get {
                if (!raw) {
                    throw new Exception("This protoExID is not raw!!");
                }
                return (RawProtoExID)id;
            }
        }

        public override int GetHashCode()
        {
            // Same number and raw flag give the same hash, matching Equals; the arithmetic wraps
            // silently in an unchecked context.
            var h = 17;
            h = 31 * h + id;
            h = 31 * h + (raw ? 1 : 0);
            return h;
        }

        public override bool Equals(object obj)
        {
            if (obj is ProtoExID) {
                var another = (ProtoExID)obj;
                return id == another.id && raw == another.raw;
            }
            return false;
        }

        public override string ToString()
        {
            if (this == NULL) {
                return "ProtoExID{NULL}";
            }
            return "ProtoExID{id:" + id + ", raw:" + raw + "}";
        }

        public static bool operator ==(ProtoExID left, ProtoExID right)
        {
            // object.Equals(x, null) is true only when x is null, so this returns false when
            // exactly one side is null, and two nulls pass the reference check below.
            if (Equals(left, null) != Equals(right, null)) {
                return false;
            }

            if ((object)left == (object)right) {
                return true;
            }

            return left.Equals(right);
        }

        public static bool operator !=(ProtoExID left, ProtoExID right)
        {
            if (Equals(left, null) != Equals(right, null)) {
                return true;
            }

            if ((object)left == (object)right) {
                return false;
            }

            return !left.Equals(right);
        }
    }
}
