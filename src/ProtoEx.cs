/*
 * Entry point for turning a registered message into bytes and back. Serializing looks up the
 * type's registration, writes the message tag into a scratch buffer and hands those bytes to the
 * BytesList, then lets the message schema from ProtoExSchemaFactory write the body. Deserializing
 * reads the tag, requires its ID to be registered, and has the matching schema fill either a
 * supplied object or a new one. Each method returns a byte count.
 */
using FF.Common;
using System;

namespace CALTAVIA.ProtoEx
{
    public static class ProtoEx
    {
        /// <summary>
        /// Uses the runtime type of message, so message cannot be null here; the generic overload
        /// uses the static type T instead.
        /// </summary>
        public static int Serialize(object message, byte[] buffer, int index, ref BytesList data)
        {
            if (data == null) {
                data = new BytesList();
            }
            var type = message.GetType();
            if (!MessageMapping.Has(type)) {
                throw new ArgumentException("Not supported message!! " + message);
            }

            var info = MessageMapping.GetInfo(type);
            return InnerSerialize(message, info, buffer, index, ref data);
        }

        public static int Serialize<T>(T message, byte[] buffer, int index, ref BytesList data)
        {
            if (data == null) {
                data = new BytesList();
            }
            var type = typeof(T);
            if (!MessageMapping.Has(type)) {
                throw new ArgumentException("Not supported message!! " + message);
            }

            var info = MessageMapping.GetInfo(type);
            return InnerSerialize(message, info, buffer, index, ref data);
        }

        /// <summary>
        /// These overloads supply a fresh 2048-byte scratch buffer starting at 0.
        /// </summary>
        public static int Serialize(object message, ref BytesList data)
        {
            return Serialize(message, new byte[2048], 0, ref data);
        }

        public static int Serialize<T>(T message, ref BytesList data)
        {
            return Serialize<T>(message, new byte[2048], 0, ref data);
        }

        /// <summary>
        /// The result is the tag's bytes plus the count the schema reports for the body, so a
        /// 2-byte tag and a 10-byte body give 12.
        /// </summary>
        private static int InnerSerialize(object message,
                                          MessageInfo messageInfo,
                                          byte[] buffer,
                                          int index,
                                          ref BytesList data)
        {
            var fieldDesc = messageInfo.MessageDesc;
            var tag = ProtoExTag.Create(messageInfo.ProtoExID,
                                        fieldDesc.IsExplicitType,
                                        fieldDesc.Format,
                                        fieldDesc.FieldID);
            // The tag is explicit, so Produce resolves the schema from the registered message ID.
            var schema = ProtoExSchemaFactory.INS.Produce(tag, messageInfo.MessageDesc);
            var size = ProtoExHelper.WriteExTag(tag, buffer, index);
            data.Add(buffer, index, size);
            // The schema continues in the buffer right after the tag.
            return schema.Serialize(tag, message, data, buffer, index + size) + size;
        }

        public static int Deserialize(byte[] data, int index, out object result)
        {
            return Deserialize(data, index, null, out result);
        }

        public static int Deserialize<T>(byte[] data, int index, out T result)
        {
            return Deserialize<T>(data, index, default(T), out result);
        }

        public static int Deserialize(byte[] data, int index, object obj, out object result)
        {
            return Deserialize<object>(data, index, obj, out result);
        }

        public static int Deserialize<T>(byte[] data, int index, T obj, out T result)
        {
            // size starts at index and moves past the tag and the body, so size - index is the
            // number of bytes consumed.
            var size = index;
            ProtoExTag tag;
            size += ProtoExHelper.ReadExTag(data, size, out tag);
            if (!MessageMapping.Has(tag.ID)) {
                throw new NotSupportedException("Not supported type!! " + tag.ID);
            }

            // No descriptor is passed, so the schema is chosen from the tag's ID alone.
            var schema = ProtoExSchemaFactory.INS.Produce(tag, null);
            // output starts as the supplied object, possibly null, and the schema may replace it
            // through ref; the cast to T then requires a T.
            object output = obj;
            size += schema.Deserialize(tag, data, size, ref output);
            result = (T)output;
            return size - index;
        }
    }
}
