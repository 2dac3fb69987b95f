/*
 * Numbers the built-in value kinds from 1. Its static tables map each kind to whether it carries a
 * length prefix and to a ProtoExID created once in the static constructor.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// protoex的ID
/// </summary>
namespace CALTAVIA.ProtoEx
{
	/// <summary>
	/// 组合类型ID
	/// </summary>
	public enum RawProtoExID
	{
		/// <summary>
		/// Numbering starts at 1 and counts up, so SHORT is 2, STRING is 9 and REPEATED is 12; no
		/// member is 0.
		/// </summary>
		CHAR = 1,
		SHORT,
		BYTE,
		INT,
		LONG,
		FLOAT,
		DOUBLE,
		BOOLEAN,

		/// <summary>
		/// From STRING onward the kinds are marked as length-prefixed; the scalar kinds above are
		/// not.
		/// </summary>
		STRING,
		BYTES,
		MAP,
		REPEATED
	}

	/// <summary>
	/// RawProto类型id枚举
	/// </summary>
	public static class RawProtoExIDs
	{
		static Dictionary<RawProtoExID, bool> DATA_HasSize = new Dictionary<RawProtoExID, bool>();
		static Dictionary<RawProtoExID, ProtoExID> DATA_ToProtoExID = new Dictionary<RawProtoExID, ProtoExID>();
		/// <summary>
		/// Fills both tables for all twelve members. A new member needs an entry in each table, or
		/// HasSize and ToProtoExID fail for it.
		/// </summary>
		static RawProtoExIDs()
		{
			DATA_HasSize[RawProtoExID.CHAR] = false;
			DATA_HasSize[RawProtoExID.SHORT] = false;
			DATA_HasSize[RawProtoExID.BYTE] = false;
			DATA_HasSize[RawProtoExID.INT] = false;
			DATA_HasSize[RawProtoExID.LONG] = false;
			DATA_HasSize[RawProtoExID.FLOAT] = false;
			DATA_HasSize[RawProtoExID.DOUBLE] = false;
			DATA_HasSize[RawProtoExID.BOOLEAN] = false;
			
			DATA_HasSize[RawProtoExID.STRING] = true;
			DATA_HasSize[RawProtoExID.BYTES] = true;
			DATA_HasSize[RawProtoExID.MAP] = true;
			DATA_HasSize[RawProtoExID.REPEATED] = true;

			DATA_ToProtoExID[RawProtoExID.CHAR] = ProtoExID.Create(RawProtoExID.CHAR);
			DATA_ToProtoExID[RawProtoExID.SHORT] = ProtoExID.Create(RawProtoExID.SHORT);
			DATA_ToProtoExID[RawProtoExID.BYTE] = ProtoExID.Create(RawProtoExID.BYTE);
			DATA_ToProtoExID[RawProtoExID.INT] = ProtoExID.Create(RawProtoExID.INT);
			DATA_ToProtoExID[RawProtoExID.LONG] = ProtoExID.Create(RawProtoExID.LONG);
			DATA_ToProtoExID[RawProtoExID.FLOAT] = ProtoExID.Create(RawProtoExID.FLOAT);
			DATA_ToProtoExID[RawProtoExID.DOUBLE] = ProtoExID.Create(RawProtoExID.DOUBLE);
			DATA_ToProtoExID[RawProtoExID.BOOLEAN] = ProtoExID.Create(RawProtoExID.BOOLEAN);
		
			DATA_ToProtoExID[RawProtoExID.STRING] = ProtoExID.Create(RawProtoExID.STRING);
			DATA_ToProtoExID[RawProtoExID.BYTES] = ProtoExID.Create(RawProtoExID.BYTES);
			DATA_ToProtoExID[RawProtoExID.MAP] = ProtoExID.Create(RawProtoExID.MAP);
			DATA_ToProtoExID[RawProtoExID.REPEATED] = ProtoExID.Create(RawProtoExID.REPEATED);
		}

		/// <summary>
		/// 是否有长度
		/// </summary>
		public static bool HasSize(this RawProtoExID self)
		{
			// The dictionary indexer throws KeyNotFoundException for a value outside the table,
			// such as a cast 0 or 13.
			return DATA_HasSize[self];
		}

		/// <summary>
		/// 转换为ID
		/// </summary>
		public static int GetID(this RawProtoExID self)
		{
			// Returns the enum's own number; for example, STRING gives 9.
			return (int)self;
		}

		/// <summary>
		/// 转换为ProtoExID
		/// </summary>
		public static ProtoExID ToProtoExID(this RawProtoExID self)
		{
			ProtoExID ret;
			// An unlisted value raises ArgumentException here instead of KeyNotFoundException.
			if(DATA_ToProtoExID.TryGetValue(self, out ret))
			{
				return ret;
			}

			throw new System.ArgumentException("Unknow RawProtoExID!! " + (int)self);
		}
	}
}
