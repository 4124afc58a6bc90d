/*
 * Holds a Guid as eight ushorts. SetId splits the 16 bytes of Guid.ToByteArray into pairs with
 * BitConverter, and GetId joins them back with the same converter, so the two calls round-trip.
 */
using ProtocolHelper.DataFieldTypes;
using System;
using System.Collections.Generic;

namespace GarveVio.LC4.Proxy.DataFieldTypes
{
	public class LC4IdDataField : Uint16ArrayDataField
	{
		public LC4IdDataField()
		{
			Value = new ushort[8];
		}

		public void SetId(Guid hostId)
		{
			var idBytes= hostId.ToByteArray();
			for(int i=0;i<idBytes.Length;i+=2){
				Value[i / 2] = BitConverter.ToUInt16(idBytes, i);
			}
		}
		public Guid GetId(){
			List<byte> idBytes = new List<byte>();
			foreach (var item in Value){
				idBytes.AddRange(BitConverter.GetBytes(item));
			}

			return new Guid(idBytes.ToArray());
		}
	}
}
