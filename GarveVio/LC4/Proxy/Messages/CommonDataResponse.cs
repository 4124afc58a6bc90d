/*
 * Wraps a controller register block as a Modbus RTU response. Its field list is filled with that
 * block's own field objects, so the response and the block share the same fields.
 */
using ProtocolHelper.DataFieldTypes;
using GarveVio.LC4.Proxy.StorageClasses;
using Modbus;

namespace GarveVio.LC4.Proxy.Messages
{
   public class CommonDataResponse : ModbusRtuMessageResponseBase
    {
        public CommonDataResponse(LC4CtrlRegDataBase commonData)
        {
            Data = commonData;
            // Adds references to the block's fields, not copies.
            FieldList.AddRange(commonData.FieldList);
        }

       public CommonDataResponse()
       {
           
       }

       public LC4CtrlRegDataBase Data { get; private set; }

        public override double Value
        {
            // A multi-field block has no single value, so this always throws.
            get { throw new System.NotImplementedException("use individual fields for values"); }
        }
    }
}
