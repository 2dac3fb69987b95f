/*
 * Marks a class or struct as a message with a non-raw ID, which MessageMapping.RegistType reads
 * when no ID is passed; subclasses do not inherit it.
 */
using System;

namespace CALTAVIA.ProtoEx
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct,
                    AllowMultiple = false, Inherited = false)]
    public sealed class ProtoExContractAttribute : Attribute
    {
        public ProtoExID ProtoExID { get; private set; }

        public ProtoExContractAttribute(int protoExID)
        {
            ProtoExID = CALTAVIA.ProtoEx.ProtoExID.Create(protoExID);
        }
    }

}
