/*
 * Holds the four MBAP header fields of a Modbus TCP frame and returns them as a list in wire
 * order: transaction id, protocol id, length, unit id. The list holds the same field objects, so
 * setters used after the list is taken still change what gets packed.
 */
using System.Collections.Generic;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// Represents the MBAP Header of the Modbus TCP/IP Packet
	/// </summary>
	public class MBAPHeader
	{
		private readonly UInt16DataField _transactionIdentifier = new UInt16DataField();
		private readonly UInt16DataField _protocolIdentifier = new UInt16DataField();
		private readonly UInt16DataField _dataLength = new UInt16DataField();
		private readonly ByteDataField _unitIdentifier = new ByteDataField();

		public MBAPHeader(byte unitId)
		{
			// The protocol identifier is 0 for Modbus.
			_protocolIdentifier.Value = 0;
			UnitIdentifier = unitId;
		}

		public MBAPHeader()
			: this(0)
		{
		}

		public List<IDataField> GetFieldList()
		{
			return new List<IDataField>
			       	{
			       		_transactionIdentifier,
			       		_protocolIdentifier,
			       		_dataLength,
			       		_unitIdentifier
			       	};
		}

		public ushort TransactionIdentifier
		{
			get { return _transactionIdentifier.Value; }
			set { _transactionIdentifier.Value = value; }
		}

		public ushort DataLength
		{
			get { return _dataLength.Value; }
			set { _dataLength.Value = value; }
		}

		public byte UnitIdentifier
		{
			get { return _unitIdentifier.Value; }
			set { _unitIdentifier.Value = value; }
		}
	}
}
