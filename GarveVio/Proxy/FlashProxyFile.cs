/*
 * Maps a .bin file to an inclusive array range: start from the name's second underscore field,
 * count from file length over DataCommon.ArrayBytes.
 */
using System;
using System.IO;

namespace GarveVio.Proxy
{
	class FlashProxyFile
	{
		public uint StartArray { get; }
		public uint EndArray { get; }
		public FileInfo Info { get; }

		public uint ArrayCount()
		{
			return EndArray - StartArray + 1;
		}

		public FlashProxyFile(FileInfo fi)
		{
			Info = fi;
			StartArray = uint.Parse(Info.Name.Replace(".bin","").Split('_')[1]);
			EndArray = (uint)(StartArray + (Info.Length / DataCommon.ArrayBytes) - 1);
		}
	}
}
