/*
 * Describes one serializable value: a member of a message, a whole message, or an element of a
 * list. Each descriptor pairs an accessor that reads and writes the member by reflection with the
 * member's type and its encoding options. From that type it derives the raw or message ID that
 * picks a schema, the default value for a member, and, for lists, a descriptor for the elements.
 * Several answers consult MessageMapping at call time, so they change as types are registered or
 * cleared.
 */
using System;
using System.Collections;
using System.Reflection;

namespace CALTAVIA.ProtoEx
{
    public class ProtoExFieldDesc
    {
        /// <summary>
        /// Puts a FieldInfo or a PropertyInfo behind one get/set pair; an accessor made without a
        /// member is invalid and throws on any access.
        /// </summary>
        public class FieldAccessor
        {
            /// <summary>
            /// These argument arrays are shared by all instances; SETTER_ARGS is overwritten on every
            /// set, so setters are not reentrant or thread-safe.
            /// </summary>
            private static readonly object[] EMPTY_ARGS = new object[0];
            private static readonly object[] SETTER_ARGS = new object[1];

            private bool isProperty;
            private FieldInfo fieldInfo;
            private PropertyInfo propertyInfo;
            private bool valid = false;

            private FieldAccessor() { }

            /// <summary>
            /// Used for descriptors with no member behind them, such as a whole message or a list
            /// element.
            /// </summary>
            public static FieldAccessor Create()
            {
                return new FieldAccessor();
            }

            public static FieldAccessor Create(FieldInfo fieldInfo)
            {
                return new FieldAccessor() {
                    fieldInfo = fieldInfo,
                    isProperty = false,
                    valid = true
                };
            }

            public static FieldAccessor Create(PropertyInfo propertyInfo)
            {
                return new FieldAccessor() {
                    propertyInfo = propertyInfo,
                    isProperty = true,
                    valid = true
                };
            }

            public bool IsValid {
                get {
                    return valid;
                }
            }

            public object GetValue(object obj)
            {
                if (!valid) {
                    throw new Exception("Value is not accessible!!");
                }

                if (isProperty) {
                    // Non-public getters count too, as registration takes non-public members.
                    var method = propertyInfo.GetGetMethod(true);
                    return method.Invoke(obj, EMPTY_ARGS);
                }
                else {
                    return fieldInfo.GetValue(obj);
                }
            }

            public void SetValue(object obj, object value)
            {
                if (!valid) {
                    throw new Exception("Value is not accessible!!");
                }

                if (isProperty) {
                    // As with the getter, a non-public setter is accepted.
                    var method = propertyInfo.GetSetMethod(true);
                    SETTER_ARGS[0] = value;
                    try {
                        method.Invoke(obj, SETTER_ARGS);
                    }
                    catch (Exception e) {
                        // The failure is reported through Error and then rethrown with its
                        // original stack trace.
                        this.Error(e);
                        throw;
                    }

                }
                else {
                    fieldInfo.SetValue(obj, value);
                }
            }
        }

        /// <summary>
        /// fieldType drives every derived answer below; explicitType feeds a tag's explicit flag,
        /// which decides whether the ID is encoded.
        /// </summary>
        private FieldAccessor accessor;
        private Type fieldType;
        private FieldFormat format;
        private int fieldID;
        private bool isUnpacked;
        private bool explicitType;
        private bool explicitTypeElement;

        private ProtoExFieldDesc() { }

        /// <summary>
        /// Both member overloads copy every option from the attribute and take the member's
        /// declared type as fieldType.
        /// </summary>
        public static ProtoExFieldDesc Create(PropertyInfo propertyInfo, ProtoExFieldAttribute fieldAttr)
        {
            return Create(FieldAccessor.Create(propertyInfo),
                          propertyInfo.PropertyType,
                          fieldAttr.FieldID,
                          fieldAttr.Format,
                          fieldAttr.Unpacked,
                          fieldAttr.ExplicitType,
                          fieldAttr.ExplicitTypeElement);
        }

        public static ProtoExFieldDesc Create(FieldInfo fieldInfo, ProtoExFieldAttribute fieldAttr)
        {
            return Create(FieldAccessor.Create(fieldInfo),
                          fieldInfo.FieldType,
                          fieldAttr.FieldID,
                          fieldAttr.Format,
                          fieldAttr.Unpacked,
                          fieldAttr.ExplicitType,
                          fieldAttr.ExplicitTypeElement);
        }

        /// <summary>
        /// Takes the runtime type of obj, so obj cannot be null; the accessor is invalid, so only
        /// the type-driven members of the result are usable.
        /// </summary>
        public static ProtoExFieldDesc Create(object obj,
                                              int fieldID,
                                              FieldFormat format,
                                              bool isUnpacked,
                                              bool explicitType,
                                              bool explicitTypeElement)
        {
            return Create(FieldAccessor.Create(),
                          obj.GetType(),
                          fieldID,
                          format,
                          isUnpacked,
                          explicitType,
                          explicitTypeElement);
        }

        public static ProtoExFieldDesc Create(FieldAccessor accessor,
                                              Type fieldType,
                                              int fieldID,
                                              FieldFormat format,
                                              bool isUnpacked,
                                              bool explicitType,
                                              bool explicitTypeElement)
        {
            return new ProtoExFieldDesc() {
                accessor = accessor,
                fieldType = fieldType,
                fieldID = fieldID,
                format = format,
                explicitType = explicitType,
                explicitTypeElement = explicitTypeElement,
                isUnpacked = isUnpacked
            };
        }

        public int FieldID {
            get {
                return fieldID;
            }
        }

        public FieldFormat Format {
            get {
                return format;
            }
        }

        public bool IsUnpacked {
            get {
                return isUnpacked;
            }
        }

        /// <summary>
        /// True only while fieldType is registered, so the answer changes after registration or
        /// Clear.
        /// </summary>
        public bool IsMessage {
            get {
                return MessageMapping.Has(fieldType);
            }
        }

        public bool IsExplicitType {
            get {
                return explicitType;
            }
        }

        public bool IsExplicitTypeElement {
            get {
                return explicitTypeElement;
            }
        }

        public MessageInfo GetMessageInfo()
        {
            return MessageMapping.GetInfo(fieldType);
        }

        public object GetValue(object obj)
        {
            return accessor.GetValue(obj);
        }

        public void SetValue(object obj, object value)
        {
            accessor.SetValue(obj, value);
        }

        public bool IsList {
            get {
                // Only concrete list classes qualify; an interface, abstract list type or array
                // is treated as a non-list.
                if (typeof(IList).IsAssignableFrom(fieldType) &&
                    fieldType.IsClass && !fieldType.IsAbstract && !fieldType.IsArray) {
                    return true;
                }
                return false;
            }
        }

        public bool IsMap {
            get {
                return false;
            }
        }

        /// <summary>
        /// A type with no mapping yields ProtoExID.NULL, whose raw flag is false, so unmapped types
        /// are not raw.
        /// </summary>
        public bool IsRaw {
            get {
                return GetProtoExID().Raw;
            }
        }

        /// <summary>
        /// Builds the element descriptor from the list's first generic argument, for example int
        /// for List&lt;int&gt;. It keeps this descriptor's format and unpacked flag, uses field ID
        /// 0 and an invalid accessor, and sets both explicit flags from IsExplicitTypeElement.
        /// </summary>
        public ProtoExFieldDesc CreateListItemDesc()
        {
            if (!IsList) {
                throw new Exception("Is not List!! type->" + fieldType.Name);
            }

            var itemType = fieldType.GetGenericArguments()[0];
            return Create(FieldAccessor.Create(), itemType, 0, format,
                        isUnpacked, IsExplicitTypeElement, IsExplicitTypeElement);
        }

        public ProtoExFieldDesc CreateMapKeyDesc()
        {
            if (!IsMap) {
                throw new Exception("Is not Map!! type->" + fieldType.Name);
            }
            return null;
        }

        public ProtoExFieldDesc CreateMapValueDesc()
        {
            if (!IsMap) {
                throw new Exception("Is not Map!! type->" + fieldType.Name);
            }
            return null;
        }

        /// <summary>
        /// Maps fieldType to an ID by checks in a fixed order: primitives, then string and byte[],
        /// then lists and maps, then registered messages, else NULL. Signed and unsigned types of
        /// one width share a raw ID, so byte and sbyte both give BYTE, and ToFieldType restores the
        /// unsigned type on read. IsList is tested before registration, so a registered type that
        /// is also a concrete list gets REPEATED.
        /// </summary>
        public ProtoExID GetProtoExID()
        {
            if (fieldType == typeof(bool)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.BOOLEAN);
            }
            else if (fieldType == typeof(char)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.CHAR);
            }
            else if (fieldType == typeof(sbyte)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.BYTE);
            }
            else if (fieldType == typeof(byte)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.BYTE);
            }
            else if (fieldType == typeof(short)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.SHORT);
            }
            else if (fieldType == typeof(ushort)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.SHORT);
            }
            else if (fieldType == typeof(int)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.INT);
            }
            else if (fieldType == typeof(uint)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.INT);
            }
            else if (fieldType == typeof(long)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.LONG);
            }
            else if (fieldType == typeof(ulong)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.LONG);
            }
            else if (fieldType == typeof(float)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.FLOAT);
            }
            else if (fieldType == typeof(double)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.DOUBLE);
            }
            else if (fieldType == typeof(string)) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.STRING);
            }
            else if (fieldType == typeof(byte[])) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.BYTES);
            }
            else if (IsList) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.REPEATED);
            }
            else if (IsMap) {
                return RawProtoExIDs.ToProtoExID(RawProtoExID.MAP);
            }
            else if (MessageMapping.Has(fieldType)) {
                return MessageMapping.GetInfo(fieldType).ProtoExID;
            }
            return ProtoExID.NULL;
        }

        private static readonly Type[] EMPTY_TYPES = new Type[0];

        /// <summary>
        /// Gives zero of the exact boxed type for numbers, an empty string or byte array, a new
        /// empty list, or a new registered message from its factory; any other type gets null.
        /// </summary>
        public object GetDefaultValue()
        {
            if (fieldType == typeof(bool)) {
                return false;
            }
            else if (fieldType == typeof(char)) {
                return (char)0;
            }
            else if (fieldType == typeof(sbyte)) {
                return (sbyte)0;
            }
            else if (fieldType == typeof(byte)) {
                return (byte)0;
            }
            else if (fieldType == typeof(short)) {
                return (short)0;
            }
            else if (fieldType == typeof(ushort)) {
                return (ushort)0;
            }
            else if (fieldType == typeof(int)) {
                return (int)0;
            }
            else if (fieldType == typeof(uint)) {
                return (uint)0;
            }
            else if (fieldType == typeof(long)) {
                return (long)0;
            }
            else if (fieldType == typeof(ulong)) {
                return (ulong)0;
            }
            else if (fieldType == typeof(float)) {
                return (float)0;
            }
            else if (fieldType == typeof(double)) {
                return (double)0;
            }
            else if (fieldType == typeof(string)) {
                return "";
            }
            else if (fieldType == typeof(byte[])) {
                return new byte[0];
            }
            else if (IsList) {
                // Looks up a public constructor with no parameters on the list type itself.
                return fieldType.GetConstructor(EMPTY_TYPES).Invoke(null);
            }
            else if (IsMap) {
                return null;
            }
            else if (MessageMapping.Has(fieldType)) {
                // Each call makes a new instance, so two defaults are never the same object.
                return MessageMapping.GetInfo(fieldType).Creater();
            }

            return null;
        }

        /// <summary>
        /// Turns a value read under this member's raw ID back into its type: the schemas hand
        /// back sbyte, short, int or long, whose bits an unsigned member takes unchanged.
        /// </summary>
        public object ToFieldType(object value)
        {
            // Unboxing needs the exact boxed type, so value must be a boxed sbyte here; unchecked
            // keeps the bits, so sbyte -1 becomes byte 255.
            if (fieldType == typeof(byte)) {
                return unchecked((byte)(sbyte)value);
            }
            else if (fieldType == typeof(ushort)) {
                return unchecked((ushort)(short)value);
            }
            else if (fieldType == typeof(uint)) {
                return unchecked((uint)(int)value);
            }
            else if (fieldType == typeof(ulong)) {
                // Likewise, long -1 becomes ulong 18446744073709551615, the full 64-bit pattern.
                return unchecked((ulong)(long)value);
            }
            // Signed types and every other type pass through as read.
            return value;
        }

        /// <summary>
        /// Valid exactly when GetProtoExID finds a mapping; for a message type this means it is
        /// registered at the time of the call.
        /// </summary>
        public bool IsValid {
            get {
                if (GetProtoExID() == ProtoExID.NULL) {
                    return false;
                }
                return true;
            }
        }
    }
}
