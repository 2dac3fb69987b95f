/*
 * Describes the header written before a value: its ID, whether the ID is written explicitly, its
 * format and its field ID. GetLeftValue and GetRightValue split this into two integers that
 * ProtoExHelper writes as varints, and Create(int, int) rebuilds a tag from them.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    public class ProtoExTag
    {
        private ProtoExID id;
        private bool explicitType;
        private FieldFormat format;
        private int fieldID;

        private ProtoExTag() { }

        public static ProtoExTag Create(ProtoExID id,
                                        bool explicitType,
                                        FieldFormat format,
                                        int fieldID)
        {
            return new ProtoExTag() {
                id = id,
                explicitType = explicitType,
                format = format,
                fieldID = fieldID
            };
        }

        public static ProtoExTag Create(int leftValue, int rightValue)
        {
            // Bit 0 is the not-raw bit and bit 1 the explicit bit, and the rest is the ID, so left
            // value 23 gives not raw, explicit and ID 5.
            var raw = !Convert.ToBoolean(leftValue & 1);
            var explicitType = Convert.ToBoolean((leftValue >>= 1) & 1);
            var idNum = leftValue >> 1;
            ProtoExID id;
            if (raw) {
                id = RawProtoExIDs.ToProtoExID((RawProtoExID)idNum);
            }
            else if (explicitType) {
                id = ProtoExID.Create(idNum);
            }
            else {
                // A non-raw, non-explicit tag carries no ID, so it reads back as NULL and the
                // schema factory takes the type from the descriptor.
                id = ProtoExID.NULL;
            }
            // The low two bits are the format, cast without a range check, and the rest is the
            // field ID, so right value 13 gives format 1 and field 3.
            var formatNum = rightValue & 3;
            var fieldNum = rightValue >> 2;
            var format = (FieldFormat)formatNum;
            return Create(id, explicitType, format, fieldNum);
        }

        //
        //功能函数
        //

        public ProtoExID ID {
            get {
                return id;
            }
        }

        public bool Raw {
            get {
                return ID.Raw;
            }
        }

        public bool ExplicitType {
            get {
                return explicitType;
            }
        }

        public FieldFormat Format {
            get {
                return format;
            }
        }

        public int FieldID {
            get {
                return fieldID;
            }
        }

        public int GetLeftValue()
        {
            // The ID is written only for raw or explicit tags. Custom ID 5, explicit: ((5 << 1 |
            // 1) << 1) | 1 = 23; a non-raw, non-explicit tag gives just 1.
            if (ExplicitType || ID.Raw) {
                return (((ID.ID << 1) | Convert.ToInt32(ExplicitType)) << 1)
                    | Convert.ToInt32(!Raw);
            }
            return (Convert.ToInt32(ExplicitType) << 1) | Convert.ToInt32(!Raw);
        }

        public int GetRightValue()
        {
            return (fieldID << 2 | (int)format);
        }

        //
        //Equals & GetHashCode
        //
        #region Equals & GetHashCode
        public override int GetHashCode()
        {
            var h = 17;
            h = 31 * h + id.GetHashCode();
            h = 31 * h + (explicitType ? 1 : 0);
            h = 31 * h + (int)format;
            h = 31 * h + fieldID;
            return h;
        }

        public override bool Equals(object obj)
        {
            if (obj is ProtoExTag) {
                var other = (ProtoExTag)obj;
                // IDs compare through ProtoExID's operator, so only the number and the raw flag
                // decide.
                return (id == other.id
                        && explicitType == other.explicitType
                        && format == other.format
                        && fieldID == other.fieldID);
            }
            return false;
        }

        public static bool operator ==(ProtoExTag left, ProtoExTag right)
        {
            // Two nulls are equal; a null on one side only is not.
            return ((object)left == null ? (object)right == null : left.Equals(right));
        }

        public static bool operator !=(ProtoExTag left, ProtoExTag right)
        {
            return ((object)left == null ? (object)right != null : !left.Equals(right));
        }
        #endregion
    }
}
