/*
 * Turns field values into ProtoEx bytes and back, with one schema per value kind. Numeric kinds
 * convert to an int or long and encode it according to the tag's Format: a plain varint, a zigzag
 * varint or a little-endian fixed block. Strings and byte arrays are length-prefixed.
 * MessageSchema and RepeatedSchema build a nested body in their own BytesList, then put a varint
 * body length into data ahead of it. Their decoders read that length and consume tags and values
 * until it is used up. Serializers write into the shared buffer at index, add that range to data
 * and return the count, so callers advance index by it.
 */
using System;
using System.Collections.Generic;
using FF.Common;

namespace CALTAVIA.ProtoEx
{
	/// <summary>
	/// bool字段类型
	/// </summary>
	public class BooleanSchema : IntSchemaBase
	{
		/// <summary>
		/// Shared stateless instance; the private constructor keeps it the only one.
		/// </summary>
		public static readonly BooleanSchema INS = new BooleanSchema();

		private BooleanSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// true becomes 1 and false becomes 0, so the DEFAULT format spends one byte on either.
			return Convert.ToInt32((bool)obj);
		}

		protected override object ToObject(int intValue)
		{
			// Any nonzero number decodes as true, so a 2 read back is true as well.
			return Convert.ToBoolean(intValue);
		}
	}

	/// <summary>
	/// byte字段类型
	/// </summary>
	public class ByteSchema : IntSchemaBase
	{
		public static readonly ByteSchema INS = new ByteSchema();

		private ByteSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// A byte keeps its range 0..255, while an sbyte is sign-extended. So byte 200 and
			// sbyte -56 reach the encoder as 200 and -56, and under DEFAULT the latter takes five
			// varint bytes.
			return obj is byte ? (byte)obj : Convert.ToInt32((sbyte)obj);
		}

		protected override object ToObject(int intValue)
		{
			// Keeps the low 8 bits as an sbyte; a byte member's descriptor turns them back.
			return unchecked((sbyte)intValue);
		}
	}

	/// <summary>
	/// bytes字段类型
	/// </summary>
	public class BytesSchema : ProtoExSchema
	{
		public static readonly BytesSchema INS = new BytesSchema();

		private BytesSchema()
		{
		}

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			byte[] bytes = (byte[])obj;
			// Writes a varint length and then the whole array; an empty array gives the single
			// byte 0.
			int writeCount = ProtoHelper.WriteBytes(bytes, 0, buffer, index, bytes.Length);
			data.Add(buffer, index, writeCount);
			return writeCount;
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			byte[] bytes;
			// ReadBytes returns a freshly allocated array, so the decoded value does not share
			// storage with data.
			int readCount = ProtoHelper.ReadBytes(data, index, out bytes);
			obj = bytes;
			return readCount;
		}
	}

	/// <summary>
	/// char字段类型
	/// </summary>
	public class CharSchema : IntSchemaBase
	{
		public static readonly CharSchema INS = new CharSchema();

		private CharSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// The UTF-16 code unit is encoded as its number; for example, 'A' is encoded as 65.
			return Convert.ToInt32((char)obj);
		}

		protected override object ToObject(int intValue)
		{
			// Convert.ToChar throws OverflowException for a number below 0 or above 65535, so such
			// input fails here.
			return Convert.ToChar(intValue);
		}
	}

	/// <summary>
	/// double字段类型
	/// </summary>
	public class DoubleSchema : LongSchemaBase
	{
		public static readonly DoubleSchema INS = new DoubleSchema();

		private DoubleSchema()
		{
		}

		protected override long ToLong(object obj)
		{
			// Encodes the raw IEEE bit pattern. Under DEFAULT, 1.0 (0x3FF0000000000000) takes nine
			// varint bytes; under Fixed it takes eight.
			return ProtoHelper.Double2Long((double)obj);
		}

		protected override object ToObject(long longValue)
		{
			return ProtoHelper.Long2Double(longValue);
		}
	}

	/// <summary>
	/// float字段类型
	/// </summary>
	public class FloatSchema : IntSchemaBase
	{
		public static readonly FloatSchema INS = new FloatSchema();

		private FloatSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// Encodes the float's bit pattern. 1.0f is 0x3F800000, which needs five varint bytes
			// under DEFAULT and four under Fixed.
			return ProtoHelper.Float2Int((float)obj);
		}

		protected override object ToObject(int intValue)
		{
			return ProtoHelper.Int2Float(intValue);
		}
	}

	/// <summary>
	/// int字段类型
	/// </summary>
	public class IntSchema : IntSchemaBase
	{
		public static readonly IntSchema INS = new IntSchema();

		private IntSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// A uint is reinterpreted bit for bit, so 4294967295 is sent as -1 and decodes as int
			// -1.
			return obj is uint ? unchecked((int)(uint)obj) : (int)obj;
		}
		protected override object ToObject(int intValue)
		{
			return intValue;
		}
	}

	/// <summary>
	/// integer型字段类型的基类
	/// </summary>
	public abstract class IntSchemaBase : ProtoExSchema
	{
		/// <summary>
		/// Subclasses map their value to and from a 32-bit int, and the base picks the byte
		/// encoding from tag.Format.
		/// </summary>
		protected abstract int ToInt(object obj);
		protected abstract object ToObject(int intValue);

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			int value = ToInt(obj);
			
			int writeCount = 0;
			// DEFAULT casts the int to uint, so a negative value takes five bytes (-1 becomes FF
			// FF FF FF 0F). ZigZag maps -1 to 1 and writes a single byte.
			switch(tag.Format)
			{
				case FieldFormat.DEFAULT:
				{
					writeCount = ProtoHelper.WriteVariant(value, buffer, index, false);
				}
				break;
				case FieldFormat.ZigZag:
				{
					writeCount = ProtoHelper.WriteVariant(value, buffer, index, true);
				}
				break;
				case FieldFormat.Fixed:
				{
					writeCount = ProtoHelper.WriteFixed32(value, buffer, index);
				}
				break;
			}
			
			data.Add(buffer, index, writeCount);
			return writeCount;
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			int value = 0;
			
			int readCount = 0;
			// The decoder needs the same Format the encoder used, because the bytes carry no
			// marker telling the three encodings apart.
			switch(tag.Format)
			{
				case FieldFormat.DEFAULT:
				{
					readCount = ProtoHelper.ReadVariant(data, index, false, out value);
				}
				break;
				case FieldFormat.ZigZag:
				{
					readCount = ProtoHelper.ReadVariant(data, index, true, out value);
				}
				break;
				case FieldFormat.Fixed:
				{
					readCount = ProtoHelper.ReadFixed32(data, index, out value);
				}
				break;
			}
			
			// ToObject narrows the int back to the subclass's type; for example, ShortSchema
			// truncates it to a short.
			obj = ToObject(value);
			return readCount;
		}
	}

	/// <summary>
	/// long字段类型
	/// </summary>
	public class LongSchema : LongSchemaBase
	{
		public static readonly LongSchema INS = new LongSchema();

		private LongSchema()
		{
		}

		protected override long ToLong(object obj)
		{
			// A ulong is reinterpreted, so ulong.MaxValue travels as -1.
			return obj is ulong ? unchecked((long)(ulong)obj) : (long)obj;
		}

		protected override object ToObject(long longValue)
		{
			return longValue;
		}
	}

	/// <summary>
	/// 长整数字段类型的基类
	/// </summary>
	public abstract class LongSchemaBase : ProtoExSchema
	{
		/// <summary>
		/// Same scheme as IntSchemaBase but over 64 bits. DEFAULT writes the long as a ulong, so
		/// any negative value takes ten bytes; Fixed always writes eight.
		/// </summary>
		protected abstract long ToLong(object obj);
		protected abstract object ToObject(long longValue);

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			long value = ToLong(obj);

			int writeCount = 0;
			switch(tag.Format)
			{
				case FieldFormat.DEFAULT:
				{
					writeCount = ProtoHelper.WriteVariant(value, buffer, index, false);
				}
				break;
				case FieldFormat.ZigZag:
				{
					writeCount = ProtoHelper.WriteVariant(value, buffer, index, true);
				}
				break;
				case FieldFormat.Fixed:
				{
					writeCount = ProtoHelper.WriteFixed64(value, buffer, index);
				}
				break;
			}
			
			data.Add(buffer, index, writeCount);
			return writeCount;
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			long value = 0;
			
			int readCount = 0;
			switch(tag.Format)
			{
				case FieldFormat.DEFAULT:
				{
					readCount = ProtoHelper.ReadVariant(data, index, false, out value);
				}
				break;
				case FieldFormat.ZigZag:
				{
					readCount = ProtoHelper.ReadVariant(data, index, true, out value);
				}
				break;
				case FieldFormat.Fixed:
				{
					readCount = ProtoHelper.ReadFixed64(data, index, out value);
				}
				break;
			}
			
			obj = ToObject(value);
			return readCount;
		}
	}
	
	/// <summary>
	/// map字段类型
	/// </summary>
	public class MapSchema : ProtoExSchema
	{
		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			throw new NotSupportedException();
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// message字段类型
	/// </summary>
	public class MessageSchema : ProtoExSchema
	{
		/// <summary>
		/// Produces a new target instance when Deserialize is handed null.
		/// </summary>
		Func<object> creater;
		/// <summary>
		/// Keyed by FieldID. A duplicate id in FieldDescList keeps the last descriptor, and a null
		/// list gives an empty map.
		/// </summary>
		Dictionary<int, ProtoExFieldDesc> fieldDescMap = new Dictionary<int, ProtoExFieldDesc>();

		public MessageSchema(MessageInfo info)
		{
			this.creater = info.Creater;
			foreach(ProtoExFieldDesc desc in info.FieldDescList ?? new ProtoExFieldDesc[0])
			{
				fieldDescMap[desc.FieldID] = desc;
			}
		}

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			// metaIndex walks forward through buffer. Tags and values go into content first,
			// because the body length must precede them in data but is only known once they are
			// written.
			int metaIndex = index;
			
			// 缓冲
			BytesList content = new BytesList();
			int writeCount = 0;

			// 写入数据
			foreach(ProtoExFieldDesc fieldDesc in fieldDescMap.Values)
			{
				// Invalid descriptors and null values are skipped, so absent fields produce no
				// bytes. Fields come out in the dictionary's enumeration order.
				if(!fieldDesc.IsValid)
				{
					continue;
				}

				ProtoExTag fieldTag = ProtoExTag.Create(fieldDesc.GetProtoExID(), fieldDesc.IsExplicitType, fieldDesc.Format, fieldDesc.FieldID);
				object fieldValue = fieldDesc.GetValue(obj);
				if(fieldValue == null)
				{
					continue;
				}

				// Each field is its tag followed by its value, which is the order Deserialize
				// reads them in.
				writeCount = ProtoExHelper.WriteExTag(fieldTag, buffer, metaIndex);
				content.Add(buffer, metaIndex, writeCount);
				metaIndex += writeCount;

				ProtoExSchema fieldSchema = ProtoExSchemaFactory.INS.Produce(fieldTag, fieldDesc);
				writeCount = fieldSchema.Serialize(fieldTag, fieldValue, content, buffer, metaIndex);
				metaIndex += writeCount;
			}
			
			// 写入标签
			writeCount = ProtoHelper.WriteVariant(metaIndex - index, buffer, metaIndex, false);
			// The length varint sits in buffer after the body but is added to data before it. For
			// example, a 7-byte body gives the prefix 07; data receives 07 and then the 7 bytes,
			// and 8 is returned.
			data.Add(buffer, metaIndex, writeCount);
			metaIndex += writeCount;
			
			// 拷贝数据
			data.AddAll(content);

			return metaIndex - index;
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			// When given an existing object, decoding fills it in place, and fields missing from
			// the input keep their current values.
			if(obj == null)
			{
				// 创建对象
				obj = this.creater();
			}

			// 读取数据
			int memberIndex = index;
			int readCount = 0;
			int length = 0;
			// length counts the body bytes still unread and drops by every tag and value consumed,
			// so the loop stops at the end of this message.
			readCount = ProtoHelper.ReadVariant(data, memberIndex, false, out length);
			memberIndex += readCount;

			while(length > 0)
			{
				// 读取标签
				ProtoExTag fieldTag;
				readCount = ProtoExHelper.ReadExTag(data, memberIndex, out fieldTag);
				memberIndex += readCount;
				length -= readCount;
				
				// 读取值
				if(!fieldDescMap.ContainsKey(fieldTag.FieldID))
				{
					// Unknown fields are skipped. Raw kinds without a size prefix are decoded and
					// dropped, because their extent is only known by decoding them; all other
					// kinds are read as a varint size followed by that many bytes.
					if(fieldTag.ID.Raw && !fieldTag.ID.HasSize)
					{
						// 丢弃无长度标识的原始数据
						ProtoExSchema unknownSchema = ProtoExSchemaFactory.INS.Produce(fieldTag, null);
						object discarded = null;
						readCount = unknownSchema.Deserialize(fieldTag, data, memberIndex, ref discarded);
						memberIndex += readCount;
						length -= readCount;
					}
					else
					{
						// 丢弃有长度标识的用户数据和其他数据
						int size;
						readCount = ProtoHelper.ReadVariant(data, memberIndex, false, out size);
						// A size that is negative or runs past the end of data raises
						// ArgumentException before the index moves.
						if(size < 0 || size > data.Length - memberIndex - readCount)
						{
							throw new ArgumentException("无效的Protobuf数据!!");
						}
						memberIndex += readCount + size;
						length -= readCount + size;
					}
					continue;
				}
				
				ProtoExFieldDesc fieldDesc = fieldDescMap[fieldTag.FieldID];
				// The schema is chosen from the tag actually read together with the member's
				// descriptor. The result passes through ToFieldType before SetValue stores it on
				// obj.
				ProtoExSchema fieldSchema = ProtoExSchemaFactory.INS.Produce(fieldTag, fieldDesc);
				object fieldValue = null;
				readCount = fieldSchema.Deserialize(fieldTag, data, memberIndex, ref fieldValue);
				memberIndex += readCount;
				length -= readCount;

				// 解析
				fieldDesc.SetValue(obj, fieldDesc.ToFieldType(fieldValue));
			}
			
			// The returned count includes the length prefix, matching what Serialize returns.
			return memberIndex - index;
		}
	}

	/// <summary>
	/// repeated字段类型
	/// </summary>
	public class RepeatedSchema : ProtoExSchema
	{
		/// <summary>
		/// Descriptor of the list member itself: its unpacked flag and default list value.
		/// </summary>
		ProtoExFieldDesc repeatedDesc;
		/// <summary>
		/// Descriptor of a single element: its kind, format and conversion.
		/// </summary>
		ProtoExFieldDesc itemDesc;
		public RepeatedSchema(ProtoExFieldDesc repeatedDesc, ProtoExFieldDesc itemDesc)
		{
			this.repeatedDesc = repeatedDesc;
			this.itemDesc = itemDesc;
		}

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			System.Collections.IList list = (System.Collections.IList)obj;
			
			// 缓冲
			BytesList content = new BytesList();
			int metaIndex = index;
			int writeCount = 0;
			// Packing is the default unless the list member is marked unpacked; the choice is
			// written into the repeated tag so the decoder can follow it.
			bool packed = !repeatedDesc.IsUnpacked;

			// 写入数据
			writeCount = ProtoExHelper.WriteRepeatedTag(ProtoExRepTag.Create(itemDesc.GetProtoExID(), packed, itemDesc.IsRaw), buffer, metaIndex);
			content.Add(buffer, metaIndex, writeCount);
			metaIndex += writeCount;

			// Packed lists use one tag and one schema built from itemDesc for every item, and
			// items follow one another with no per-item tag.
			if(packed)
			{
				ProtoExTag itemTag = ProtoExTag.Create(itemDesc.GetProtoExID(), itemDesc.IsExplicitType, itemDesc.Format, 0);
				ProtoExSchema itemSchema = ProtoExSchemaFactory.INS.Produce(itemTag, itemDesc);
				foreach(object item in list)
				{
					writeCount = itemSchema.Serialize(itemTag, item, content, buffer, metaIndex);
					metaIndex += writeCount;
				}
			}
			else
			{
				foreach(object item in list)
				{
					// Each unpacked item gets a descriptor made from its own runtime value, so a
					// list may mix kinds. Each is written as its own tag then its value, and an
					// item with no valid descriptor throws.
					ProtoExFieldDesc fieldDesc = ProtoExFieldDesc.Create(item, 0, itemDesc.Format, itemDesc.IsUnpacked, itemDesc.IsExplicitType, itemDesc.IsExplicitTypeElement);
					if(!fieldDesc.IsValid)
					{
						throw new Exception("Not supported item!! " + item);
					}

					ProtoExTag itemTag = ProtoExTag.Create(fieldDesc.GetProtoExID(), fieldDesc.IsExplicitType, fieldDesc.Format, 0);
					ProtoExSchema fieldSchema = ProtoExSchemaFactory.INS.Produce(itemTag, fieldDesc);
					writeCount = ProtoExHelper.WriteExTag(itemTag, buffer, metaIndex);
					content.Add(buffer, metaIndex, writeCount);
					metaIndex += writeCount;
					writeCount = fieldSchema.Serialize(itemTag, item, content, buffer, metaIndex);
					metaIndex += writeCount;
				}
			}
			
			// 写入标签
			writeCount = ProtoHelper.WriteVariant(metaIndex - index, buffer, metaIndex, false);
			// As in MessageSchema, the length covers the repeated tag plus all items and reaches
			// data ahead of them.
			data.Add(buffer, metaIndex, writeCount);
			metaIndex += writeCount;
			
			// 拷贝数据
			data.AddAll(content);

			return metaIndex - index;
		}
		
		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			if(obj == null)
			{
				// A null target starts from the descriptor's default value, which has to be an
				// IList for the cast below.
				obj = repeatedDesc.GetDefaultValue();
			}
			System.Collections.IList list = (System.Collections.IList)obj;

			int memberIndex = index;
			int readCount = 0;

			// 读取数据
			int length = 0;
			readCount = ProtoHelper.ReadVariant(data, memberIndex, false, out length);
			memberIndex += readCount;
			
			ProtoExRepTag repeatedTag;
			readCount = ProtoExHelper.ReadRepeatedTag(data, memberIndex, out repeatedTag);
			memberIndex += readCount;
			// The repeated tag lies inside the counted length, so its size is subtracted as well.
			length -= readCount;
			
			if(repeatedTag.IsPacked)
			{
				ProtoExID protoexID = repeatedTag.ProtoExID;
				// A packed tag carrying ProtoExID.NULL falls back to the element kind from
				// itemDesc.
				if(protoexID == ProtoExID.NULL)
				{
					protoexID = itemDesc.GetProtoExID();
				}
				ProtoExTag itemTag = ProtoExTag.Create(protoexID, true, itemDesc.Format, 0);
				ProtoExSchema itemSchema = ProtoExSchemaFactory.INS.Produce(itemTag, itemDesc);
				// Items are read until the counted length is used up, and each passes through
				// ToFieldType before being added.
				while(length > 0)
				{
					object value = null;
					readCount = itemSchema.Deserialize(itemTag, data, memberIndex, ref value);
					memberIndex += readCount;
					length -= readCount;
					list.Add(itemDesc.ToFieldType(value));
				}
			}
			else
			{
				while(length > 0)
				{
					ProtoExTag itemTag;
					readCount = ProtoExHelper.ReadExTag(data, memberIndex, out itemTag);
					memberIndex += readCount;
					length -= readCount;

					// Unpacked items name their own kind in their tag, so the schema is picked
					// separately for each item.
					ProtoExSchema itemSchema = ProtoExSchemaFactory.INS.Produce(itemTag, itemDesc);
					object value = null;
					readCount = itemSchema.Deserialize(itemTag, data, memberIndex, ref value);
					memberIndex += readCount;
					length -= readCount;
					list.Add(itemDesc.ToFieldType(value));
				}
			}
			
			return memberIndex - index;
		}
	}

	/// <summary>
	/// short字段类型
	/// </summary>
	public class ShortSchema : IntSchemaBase
	{
		public static readonly ShortSchema INS = new ShortSchema();

		private ShortSchema()
		{
		}

		protected override int ToInt(object obj)
		{
			// A ushort keeps its range 0..65535 and a short is sign-extended. Decoding truncates
			// to short, so ushort 65535 comes back as short -1.
			return obj is ushort ? (ushort)obj : Convert.ToInt32((short)obj);
		}

		protected override object ToObject(int intValue)
		{
			return unchecked((short)intValue);
		}
	}

	/// <summary>
	/// string字段类型
	/// </summary>
	public class StringSchema : ProtoExSchema
	{
		public static readonly StringSchema INS = new StringSchema();

		private StringSchema()
		{
		}

		public int Serialize(ProtoExTag tag, object obj, BytesList data, byte[] buffer, int index)
		{
			int writeCount = ProtoHelper.WriteString((string)obj, buffer, index);
			data.Add(buffer, index, writeCount);
			return writeCount;
		}

		public int Deserialize(ProtoExTag tag, byte[] data, int index, ref object obj)
		{
			string value;
			// An empty payload decodes as "" rather than null.
			int readCount = ProtoHelper.ReadString(data, index, out value);
			obj = value;
			return readCount;
		}
	}
}
