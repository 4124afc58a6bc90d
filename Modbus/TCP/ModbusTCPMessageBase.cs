using System;
using System.Collections.Generic;
using System.Linq;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// base class for all modbus TCP/IP messages and queries
	/// </summary>
    public abstract class ModbusTCPMessageBase
    {

		public const int MessageBaseOverhead = 4; // modbus TCP base message overhead
		/// <summary>
		/// Minimum length: a 7-byte header plus function and one more byte.
		/// </summary>
		public const int MinimumLength = 9;

		protected readonly MBAPHeader Header = new MBAPHeader();
		protected ByteDataField Command = new ByteDataField(3);
		
		/// <summary>
		/// The header fields and the function code come first in every message; subclasses append
		/// after them.
		/// </summary>
		protected ModbusTCPMessageBase()
		{
			FieldList = new List<IDataField>();
			FieldList.AddRange(Header.GetFieldList());
			FieldList.Add(Command);
		}

		protected List<IDataField> FieldList { get; set; }

		public uint MessageLength
		{
			get
			{
				return (uint) FieldList.Sum(field => field.Length);
			}
		}

		/// <summary>
		/// returns an array of bytes represnting the message in transmission format
		/// </summary>
		/// <returns>byte array</returns>
		public byte[] AsBytes()
		{
			var array = new byte[MessageLength];
			uint offset = 0;
			foreach (var field in FieldList)
			{
				field.Pack(array, ref offset);
			}
			return array;
		}

		public void UnPack(byte[] array)
		{
			uint offset = 0;
			foreach (var field in FieldList)
			{
				field.UnPack(array, ref offset);
				// Checked after each field, so an exception reply throws as soon as the function
				// code is read.
				if ((Command.Value & 0x80) > 0) //test for exception
				{
					throw new ApplicationException(string.Format("Modbus Exception, code = {0}", Command.Value));
				}
			}
		}

		public ushort TransactionId
		{
			set
			{
				Header.TransactionIdentifier = value;
			}
		}
    }
}
