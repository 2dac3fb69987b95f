/*
 * Registers message types and looks them up by ID or by type. RegistType reads the ID from the
 * type's contract attribute unless one is passed, builds descriptors from the attributed fields
 * and properties, and stores the result in two static dictionaries that gain entries together.
 * Descriptors and the schema factory consult these maps later, so a type must be registered before
 * it is written, read or used as a member type. Clear empties both maps and the schema cache
 * together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CALTAVIA.ProtoEx
{
    public static class MessageMapping
    {
        private const BindingFlags BFS
            = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Keyed by ProtoExID, whose equality compares only the number and the raw flag.
        /// </summary>
        private static Dictionary<ProtoExID, MessageInfo>
            idCache = new Dictionary<ProtoExID, MessageInfo>();
        private static Dictionary<Type, MessageInfo>
            typeCache = new Dictionary<Type, MessageInfo>();

        public static void RegistType(Type type, ProtoExID protoExID = null)
        {
            // A type already present is skipped, even when a different ID is passed.
            if (typeCache.ContainsKey(type)) {
                return;
            }

            if (protoExID == null) {
                var atts = Attribute.GetCustomAttribute(type, typeof(ProtoExContractAttribute));
                ProtoExContractAttribute attr;
                if (atts != null) {
                    attr = (ProtoExContractAttribute)atts;
                }
                else {
                    throw new ArgumentException("Type must be ProtoExContract!!");
                }

                protoExID = attr.ProtoExID;
            }
            // Two types may not share an ID, and this check runs before any descriptor is built.
            if (idCache.ContainsKey(protoExID)) {
                throw new ArgumentException("Registration repeated!! " + protoExID);
            }

            // The whole-message descriptor has no member behind it, field ID 0 and explicit type
            // set, so a top-level tag always carries the message ID.
            var messageDesc = ProtoExFieldDesc.Create(
                                ProtoExFieldDesc.FieldAccessor.Create(),
                                type, 0, FieldFormat.DEFAULT, false, true, true);
            // Activator needs a public parameterless constructor, or a struct, for this factory to
            // succeed.
            var info = MessageInfo.Create(protoExID, messageDesc, () => {
                return Activator.CreateInstance(type);
            });
            // Instance members of any visibility are taken and static ones are not; fields are
            // added before properties, each group in the order reflection returns.
            var fields = type.GetFields(BFS);
            foreach (var field in fields) {

                var atts = Attribute.GetCustomAttribute(field, typeof(ProtoExFieldAttribute));
                if (atts != null) {
                    var attr = (ProtoExFieldAttribute)atts;
                    var fieldDesc = ProtoExFieldDesc.Create(field, attr);
                    info.AddFieldDesc(fieldDesc);
                }
            }

            var pts = type.GetProperties(BFS);
            foreach (var pt in pts) {

                var atts = Attribute.GetCustomAttribute(pt, typeof(ProtoExFieldAttribute));
                if (atts != null) {
                    var attr = (ProtoExFieldAttribute)atts;
                    var fieldDesc = ProtoExFieldDesc.Create(pt, attr);
                    info.AddFieldDesc(fieldDesc);
                }
            }

            // Both maps are written only after every descriptor is built, so an exception above
            // leaves no partial registration.
            idCache[protoExID] = info;
            typeCache[type] = info;
        }

        public static MessageInfo GetInfo(ProtoExID protoExID)
        {
            if (!Has(protoExID)) {
                return null;
            }
            return idCache[protoExID];
        }

        public static MessageInfo GetInfo(Type type)
        {
            if (!Has(type)) {
                return null;
            }
            return typeCache[type];
        }

        public static bool Has(ProtoExID protoExID)
        {
            return idCache.ContainsKey(protoExID);
        }

        public static bool Has(Type type)
        {
            return typeCache.ContainsKey(type);
        }

        public static void Clear()
        {
            idCache.Clear();
            typeCache.Clear();
            ProtoExSchemaFactory.INS.Clear();
        }
    }


}
