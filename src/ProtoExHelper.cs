/*
 * Packs tag values into varints and reads them back through ProtoHelper. Each read method undoes
 * the bit layout of its write counterpart, and each method returns how many bytes it wrote or
 * consumed.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    public static class ProtoExHelper
    {
        public static int WriteExTag(int protoExID, FieldFormat format, bool raw,
                                     byte[] bytes, int index)
        {
            // From the low bit up: a not-raw bit, two format bits, then the ID. With ID 5, format
            // value 1 and not raw: ((5 << 2 | 1) << 1) | 1 = 43.
            var value = ((protoExID << 2 | (int)format) << 1) | Convert.ToInt32(!raw);
            return ProtoHelper.WriteVariant(value, bytes, index, false);
        }

        public static int ReadExTag(byte[] source, int index, out int protoExID,out FieldFormat format, out bool raw)
        {
            int value;
            var size = ProtoHelper.ReadVariant(source, index, false, out value);
            // Undoes the layout above, so 43 gives not raw, format 1 and ID 5; a format value with
            // no matching enum member reads as DEFAULT.
            raw = !Convert.ToBoolean(value & 1);
            value >>= 1;
            var formatValue = value & 3;
            if (Enum.IsDefined(typeof(FieldFormat), formatValue)) {
                format = (FieldFormat)formatValue;
            }
            else {
                format = FieldFormat.DEFAULT;
            }
            protoExID = value >> 2;
            return size;
        }

        public static int WriteExTag(ProtoExTag tag, byte[] buffer, int index)
        {
            // A ProtoExTag takes two varints, the ID part first and the field part second, and
            // ReadExTag must take them in that order.
            var size = 0;

            // left-value
            var left = tag.GetLeftValue();
            size += ProtoHelper.WriteVariant(left, buffer, index, false);

            // right-value
            var right = tag.GetRightValue();
            size += ProtoHelper.WriteVariant(right, buffer, index + size, false);
            return size;
        }

        public static int ReadExTag(byte[] source, int index, out ProtoExTag tag)
        {
            var size = index;
            int leftValue, rightValue;

            // left-value
            size += ProtoHelper.ReadVariant(source, size, false, out leftValue);
            size += ProtoHelper.ReadVariant(source, size, false, out rightValue);
            tag = ProtoExTag.Create(leftValue, rightValue);
            // size began at index, so this returns only the bytes of the two varints.
            return size - index;
        }

        public static int WriteRepeatedTag(ProtoExRepTag rTag, byte[] buffer, int index)
        {
            // The repeated tag fits in a single varint.
            return ProtoHelper.WriteVariant(rTag.GetTagValue(), buffer, index, false);
        }

        public static int ReadRepeatedTag(byte[] source, int index, out ProtoExRepTag rTag)
        {
            int value;
            var size = ProtoHelper.ReadVariant(source, index, false, out value);
            rTag = ProtoExRepTag.Create(value);
            return size;
        }
    }
}
