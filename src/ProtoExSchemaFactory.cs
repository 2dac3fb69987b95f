/*
 * Chooses the schema that reads or writes a value from its tag and descriptor. Raw IDs map to
 * shared singleton schemas, and repeated values get a new RepeatedSchema on each call. Message IDs
 * get a MessageSchema that stays cached by ID in a static dictionary until MessageMapping.Clear
 * runs Clear.
 */
using System;
using System.Collections.Generic;

namespace CALTAVIA.ProtoEx
{
    public class ProtoExSchemaFactory
    {
        public static readonly ProtoExSchemaFactory INS = new ProtoExSchemaFactory();

        public ProtoExSchema Produce(ProtoExTag tag, ProtoExFieldDesc fieldDesc)
        {
            var protoExID = tag.ID;
            if (protoExID.Raw) {
                var rawID = protoExID.RawProtoExID;
                switch (rawID) {
                    case RawProtoExID.BOOLEAN:
                        return BooleanSchema.INS;
                    case RawProtoExID.BYTE:
                        return ByteSchema.INS;
                    case RawProtoExID.BYTES:
                        return BytesSchema.INS;
                    case RawProtoExID.CHAR:
                        return CharSchema.INS;
                    case RawProtoExID.DOUBLE:
                        return DoubleSchema.INS;
                    case RawProtoExID.FLOAT:
                        return FloatSchema.INS;
                    case RawProtoExID.INT:
                        return IntSchema.INS;
                    case RawProtoExID.LONG:
                        return LongSchema.INS;
                    case RawProtoExID.SHORT:
                        return ShortSchema.INS;
                    case RawProtoExID.STRING:
                        return StringSchema.INS;
                    case RawProtoExID.MAP:
                        throw new NotSupportedException("Not supported Map!!");
                    case RawProtoExID.REPEATED:
                        // Needs a list descriptor to build the element descriptor, and the result
                        // is not cached.
                        var itemDesc = fieldDesc.CreateListItemDesc();
                        return new RepeatedSchema(fieldDesc, itemDesc);
                    // Any other raw ID falls through to the message lookup below.
                    default:
                        break;
                }
            }

            MessageInfo info = null;
            // Without an explicit type the tag carries no ID, so the message type comes from the
            // descriptor's declared type, which must be registered.
            if (!tag.ExplicitType) {
                info = fieldDesc.GetMessageInfo();
                if (info == null) {
                    throw new ArgumentException("Unknown protoExID!!" + fieldDesc.GetProtoExID()
                                                + "@" + fieldDesc.FieldID);
                }
                protoExID = info.ProtoExID;
            }
            else {
                // With an explicit type the tag's own ID must be registered; fieldDesc is not used
                // on this path and may be null.
                if (!MessageMapping.Has(protoExID)) {
                    throw new Exception("Not supported protoExID!!! " + protoExID);
                }
                info = MessageMapping.GetInfo(protoExID);
            }

            // The key is the resolved message ID, not the tag, so tags with different field IDs
            // share one schema.
            if (MESSAGE_SCHEMA_CACHE.ContainsKey(protoExID)) {
                return MESSAGE_SCHEMA_CACHE[protoExID];
            }

            var schema = new MessageSchema(info);
            MESSAGE_SCHEMA_CACHE[protoExID] = schema;
            return schema;
        }

        /// <summary>
        /// Drops every cached message schema, so none outlives the registration it was built from.
        /// </summary>
        internal void Clear()
        {
            MESSAGE_SCHEMA_CACHE.Clear();
        }

        private static readonly Dictionary<ProtoExID, MessageSchema>
                                     MESSAGE_SCHEMA_CACHE = new Dictionary<ProtoExID, MessageSchema>();
    }
}
