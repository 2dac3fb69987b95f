/*
 * Holds what registration learns about one message type: its ID, a descriptor for the message as a
 * whole, a factory that makes empty instances, and descriptors for its attributed members, which
 * MessageMapping adds one at a time through AddFieldDesc after Create.
 */
using System;
using System.Collections.Generic;

namespace CALTAVIA.ProtoEx
{
    public sealed class MessageInfo
    {
        private ProtoExID protoExID;
        private Func<object> creater;
        private ProtoExFieldDesc messageDesc;
        private List<ProtoExFieldDesc> fieldDescList;

        public ProtoExID ProtoExID {
            get {
                return protoExID;
            }
        }

        public ProtoExFieldDesc MessageDesc {
            get {
                return messageDesc;
            }
        }

        public Func<object> Creater {
            get {
                return creater;
            }
        }

        public IList<ProtoExFieldDesc> FieldDescList {
            get {
                return fieldDescList;
            }
        }


        private MessageInfo() { }

        /// <summary>
        /// Instances come only from here, and the member list is filled afterwards.
        /// </summary>
        public static MessageInfo Create(ProtoExID protoExID,
                                         ProtoExFieldDesc messageDesc,
                                         Func<object> creater)
        {
            return new MessageInfo() {
                protoExID = protoExID,
                creater = creater,
                messageDesc = messageDesc
            };
        }

        public void AddFieldDesc(ProtoExFieldDesc fieldDesc)
        {
            // The list is made on the first add, so FieldDescList stays null for a type with no
            // attributed members.
            if (fieldDescList == null) {
                fieldDescList = new List<ProtoExFieldDesc>();
            }
            fieldDescList.Add(fieldDesc);
        }
    }
}
