/*
 * Turns a node's index into its register address, FirstNodeInfo plus Index times
 * NodeInfo.RegisterCount, so each node occupies one fixed-size block.
 */
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;

namespace GarveVio.Proxy
{
    public class NodeInfoLocation
    {
        public uint Address;
        public ushort Index;

        public NodeInfoLocation(ushort index)
        {
            Index = index;
        }

        public ushort RegisterAddress
        {
            get { return (ushort)((int)ExtRegister.FirstNodeInfo + Index * NodeInfo.RegisterCount); }
        }
    }
}
