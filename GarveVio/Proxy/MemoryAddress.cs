/*
 * Holds one 32-bit memory address along with its split into a 16-bit page (high half) and a 16-bit
 * offset (low half); setting any of the three recomputes the others, e.g. page 2 with offset
 * 0x0010 gives address 0x00020010.
 */
namespace GarveVio.Proxy
{                             // ReSharper disable UnusedMember.Global
    public class MemoryAddress
    {
        /// <summary>
        /// One lock guards all three fields, so a reader never sees a page and offset from
        /// different writes.
        /// </summary>
        readonly object _syncLock = new object();
        public MemoryAddress(uint address)
        {
            Address = address;
        }

        private ushort _page;
        public ushort Page
        {
            get { lock (_syncLock) { return _page; } }
            set
            {
                lock (_syncLock)
                {
                    _page = value;
                    _address = (uint)_page << 16;
                    _address += (uint)_offset;
                }
            }
        }

        private ushort _offset;
        public ushort Offset
        {
            get { lock (_syncLock) { return _offset; } }
            set
            {
                lock (_syncLock)
                {
                    _offset = value;
                    _address = (uint)_page << 16;
                    _address += (uint)_offset;
                }
            }
        }

        private uint _address;
        public uint Address
        {
            get { lock (_syncLock) { return _address; } }
            set
            {
                lock (_syncLock)
                {
                    _address = value;

                    _page = (ushort)(_address >> 16);
                    _offset = (ushort)(_address & 0xFFFF);
                }
            }
        }

    }             // ReSharper restore UnusedMember.Global
}
