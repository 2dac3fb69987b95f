/*
 * Marks a field or property for serialization with a field ID and encoding options, which
 * ProtoExFieldDesc.Create copies into a descriptor at registration.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
    AllowMultiple = false, Inherited = true)]
    public class ProtoExFieldAttribute : Attribute
    {
        public int FieldID {
            get; private set;
        }

        public FieldFormat Format { get; set; }

        public bool ExplicitType { get; set; }

        public bool Unpacked { get; set; }

        public bool ExplicitTypeElement { get; set; }

        public ProtoExFieldAttribute(int fieldID)
        {
            // Zero is rejected along with negatives, so field IDs start at 1.
            if (fieldID <= 0) {
                throw new ArgumentException("FieldID can not less-than 0!!");
            }
            FieldID = fieldID;
            // Elements default to an explicit type while the member itself does not.
            Format = FieldFormat.DEFAULT;
            ExplicitType = false;
            Unpacked = false;
            ExplicitTypeElement = true;
        }
    }
}
