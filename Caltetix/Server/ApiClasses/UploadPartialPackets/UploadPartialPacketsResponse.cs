/*
 * Maps the uploadPartialPackets reply, whose result reports a processed count.
 */
namespace Caltetix.Server.ApiClasses.UploadPartialPackets
{
    public class UploadPartialPacketsResponse : APIMessageBase
    {
        public Result result { get; set; }
    }

    public class Result
    {
        public int processed { get; set; }
    }
}
