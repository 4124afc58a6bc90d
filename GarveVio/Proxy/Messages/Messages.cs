/*
 * Pairs Modbus RTU read queries with responses that expose GarveVio storage objects. Each query
 * passes a node address, a first register and a register count to its base class. Most responses
 * take a storage object and append that object's field list to their own FieldList in the object's
 * order, so a reply unpacked into those entries can be read back through the storage object's
 * accessors. SystemTimeResponse instead builds its single date-time field itself, and every
 * response's Value getter throws, so callers read results from the exposed object or field.
 */
using GarveVio.Proxy.DataFieldTypes;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;
using ProtocolHelper.DataFieldTypes;
using Modbus;

namespace GarveVio.Proxy.Messages
{

    internal class CommonDataQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// Reads six registers starting at CurrentDataTable.FirstRegister from the node at address.
        /// </summary>
        public CommonDataQuery(byte address)
            : base(address, (ushort)CurrentDataTable.FirstRegister, 6)
        {
        }
    }


    /// <summary>
    /// </summary>
    public class CommonDataResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// </summary>
        /// <param name="commonData"></param>
        public CommonDataResponse(CommonData commonData)
        {
            Data = commonData;
            // The response adds no fields of its own; CommonData's list supplies them, and that
            // list's order is the order they are taken from the reply.
            FieldList.AddRange(commonData.CommonDataList);
        }

        public CommonData Data { get; private set; }

        /// <summary>
        /// </summary>
        public override double Value
        {
            // Reading Value always throws NotImplementedException; decoded values are read through
            // Data.
            get { throw new System.NotImplementedException("use individual fields for values"); }
        }
    }

    internal class GlobalDataQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// Starts at GlobalRegister.FirmwareVersionMajor and reads 24 registers, which
        /// GlobalInfo.GlobalDataList is laid over in list order.
        /// </summary>
        public GlobalDataQuery(byte address)
            : base(address, (ushort)GlobalRegister.FirmwareVersionMajor, 24)
        { }
    }


    /// <summary>
    /// </summary>
    public class GlobalDataResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// </summary>
        /// <param name="global"></param>
        public GlobalDataResponse(GlobalInfo global) : base()
        {
            // The same GlobalInfo instance is kept so callers can read its fields after the
            // exchange.
            GlobalInfo = global;
            FieldList.AddRange(GlobalInfo.GlobalDataList);
        }


        /// <summary>
        ///     work around for bad programming
        /// </summary>
        public GlobalInfo GlobalInfo { get; private set; }


        /// <summary>
        /// </summary>
        public override double Value
        {
            get { throw new System.NotImplementedException("use individual fields for values"); }
        }
    }

    internal class MetaDataQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// Reads 32 registers from MetaRegister.FirstRegister.
        /// </summary>
        public MetaDataQuery(byte address)
            : base(address, (ushort)MetaRegister.FirstRegister, 32)
        {
        }
    }


    public class MetaDataResponse : ModbusRtuMessageResponseBase
    {
        public MetaDataResponse(MetaInfo meta)
        {
            Meta = meta;
            FieldList.AddRange(Meta.MetaDataList);
        }


        /// <summary>
        ///     workaround for bad programming
        /// </summary>
        public MetaInfo Meta { get; private set; }


        /// <summary>
        /// </summary>
        public override double Value
        {
            get { throw new System.NotImplementedException("use individual accessors"); }
        }
    }

    /// <summary>
    /// </summary>
    internal class NetInfoQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// </summary>
        /// <param name="address"></param>
        public NetInfoQuery(byte address)
            : base(address, (ushort)NetInfoRegister.FirstRegister, 63)
        {
        }


        /// <summary>
        /// </summary>
        /// <param name="address"></param>
        public NetInfoQuery(ushort address)
            : this((byte)address)
        {
        }
    }


    /// <summary>
    /// </summary>
    public class NetInfoResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// </summary>
        /// <param name="net"></param>
        public NetInfoResponse(NetInfo net)
        {
            Net = net;
            // NetInfo's list holds ten fixed fields followed by sixteen AT parameter fields, and
            // they are taken from the reply in that order.
            FieldList.AddRange(Net.DataList);
        }


        /// <summary>
        ///     workaround for bad programming
        /// </summary>
        public NetInfo Net { get; private set; }


        /// <summary>
        /// </summary>
        public override double Value
        {
            get { throw new System.NotImplementedException("use individual accessors"); }
        }
    }

    /// <summary>
    /// Query items to render the node info query class
    /// </summary>
    internal class NodeInfoQuery : ModbusRtuMessageQueryBase
    {
        /// <summary>
        /// Unlike the other queries, the start register comes from the caller;
        /// NodeInfo.RegisterCount (20) registers are read from parameterAddress.
        /// </summary>
        public NodeInfoQuery(byte address, ushort parameterAddress)
            : base(address, parameterAddress, NodeInfo.RegisterCount)
        {
        }
    }


    /// <summary>
    /// </summary>
    public class NodeInfoResponse : ModbusRtuMessageResponseBase
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="nodeInfo"></param>
        public NodeInfoResponse(NodeInfo nodeInfo)
        {
            NodeInformation = nodeInfo;
            // NodeDataList is read once here, so assigning a different list to
            // NodeInfo.NodeDataList afterwards does not change what this response fills.
            FieldList.AddRange(NodeInformation.NodeDataList);
        }


        /// <summary>
        /// 
        /// </summary>
        public NodeInfo NodeInformation { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public override double Value
        {
            get { throw new System.NotImplementedException("use individual accessors"); }
        }
    }

    public class SystemTimeResponse : ModbusRtuMessageResponseBase
    {
        public SystemTimeResponse()
        {
            // The field is created here and added to FieldList; assigning a new SystemTimeField
            // later leaves the original instance in FieldList.
            SystemTimeField = new CaltetixDateTimeField();
            FieldList.Add(SystemTimeField);
        }

        public CaltetixDateTimeField SystemTimeField { get; set; }

        public override double Value => throw new System.NotImplementedException("use individual accessors");
    }

}
