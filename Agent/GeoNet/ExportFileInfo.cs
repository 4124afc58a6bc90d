/*
 * Holds an export file's path, byte length and the highest reading ID recorded when its state was
 * last captured.
 */
namespace Agent.GeoNet
{
	public class ExportFileInfo
	{
		public ExportFileInfo(string filePath, uint length, uint lastReadingId)
		{
			this.filePath = filePath;
			this.length = length;
			this.lastReadingId = lastReadingId;
		}
		public string filePath { get; set; }
		public ulong length { get; set; }
		public ulong lastReadingId { get; set; }
	}
}
