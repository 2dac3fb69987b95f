/*
 * Protobuf wire types; WriteTag keeps their low three bits beside the field number.
 */
using System;

namespace CALTAVIA.ProtoEx
{
	/// <summary>
	/// ProtoBuf数据类型
	/// </summary>
	public enum ProtoWireType {
        VARINT          = 0,
        FIXED64         = 1,
        LENGTH_DELIMITED= 2,
        FIXED32         = 5
    }
}
