/*
 * Describes the header of a repeated value: the element ID, whether elements are packed, and
 * whether the ID is written. GetTagValue packs this into one integer and Create(int) rebuilds it,
 * as ProtoExHelper's repeated-tag methods do.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    public class ProtoExRepTag
    {
        private ProtoExID protoExID;
        private bool packed;
        private bool explicitType;


        private ProtoExRepTag() { }

        public static ProtoExRepTag Create(ProtoExID protoExID, bool packed, bool explicitType)
        {
            return new ProtoExRepTag() {
                protoExID = protoExID,
                packed = packed,
                explicitType = explicitType
            };
        }

        public static ProtoExRepTag Create(int tagValue)
        {
            var packed = Convert.ToBoolean(tagValue & 1);
            // The second bit was written as !IsRaw, so this local is true exactly when the ID is
            // raw, and a packed raw tag reads its ID as a RawProtoExID.
            var explicitType = !Convert.ToBoolean((tagValue >>= 1) & 1);
            ProtoExID protoExID;
            if (packed) {
                var value = tagValue >> 1;
                if (explicitType) {
                    protoExID = RawProtoExIDs.ToProtoExID((RawProtoExID)value);
                }
                else if (value == 0) {
                    protoExID = ProtoExID.NULL;
                }
                else {
                    protoExID = ProtoExID.Create(value);
                }
            }
            else {
                protoExID = ProtoExID.NULL;
            }

            // The explicit flag is derived rather than read: it is true whenever an ID was
            // recovered, so an unpacked tag comes back with NULL and false.
            return Create(protoExID, packed, (protoExID != ProtoExID.NULL));
        }

        public ProtoExID ProtoExID {
            get {
                return protoExID;
            }
        }

        public bool IsPacked {
            get {
                return packed;
            }
        }

        public bool IsRaw {
            get {
                return protoExID.Raw;
            }
        }

        public bool IsExplicitType {
            get {
                return explicitType;
            }
        }

        public int GetTagValue()
        {
            // The ID is written only for packed tags with a raw or explicit ID. Custom ID 7,
            // packed and explicit: ((7 << 1 | 1) << 1) | 1 = 31, which Create(31) decodes back to
            // ID 7.
            if (packed &&
                (IsRaw || explicitType)) {
                return (((protoExID.ID << 1 | Convert.ToInt32(!IsRaw)) << 1)
                    | Convert.ToInt32(packed));
            }
            return ((Convert.ToInt32(!IsRaw) << 1)
                    | Convert.ToInt32(packed));
        }

        public override string ToString()
        {
            return "RepeatedTag{protoExID:" + protoExID
                + ", packed:" + packed
                + ", explicitType:" + explicitType
                + "}";
        }
    }
}
