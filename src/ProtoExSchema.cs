/*
 * Declares the wire-type, field-kind and integer-format enums and the schema contract. Serialize
 * encodes obj into buffer at index and returns the bytes written; Deserialize decodes from data at
 * index into obj and returns the bytes read.
 */
using System;
using FF.Common;

namespace CALTAVIA.ProtoEx
{
	/// <summary>
	/// ProtoEx的线型
	/// </summary>
	public enum ProtoExWireType {
        VARINT          = 0,
        FIXED64         = 1,
        LENGTH_DELIMITED= 2,
        FIXED32         = 5
    }
	
	/// <summary>
	/// protoex域类型
	/// </summary>
	public enum ProtoExFieldType
	{
		RAW,
		REPEATED,
		USER
	}
	
    /// <summary>
    /// 格式化类型
    /// </summary>
    public enum FieldFormat {
		DEFAULT	=	0,
		ZigZag	=	1,
		Fixed	=	2
	}
	
	/// <summary>
	/// protoex对象
	/// </summary>
	public interface ProtoExSchema
	{
		int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index);
		int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj);
	}
}
