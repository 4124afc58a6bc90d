/*
 * Parameters for isDevice: the password and the serial id to check.
 */
namespace Caltetix.Server.ApiClasses.IsDevice
{
    public class Params
    {
        public string password { get; set; }

        public string serialId { get; set; }
    }
}
