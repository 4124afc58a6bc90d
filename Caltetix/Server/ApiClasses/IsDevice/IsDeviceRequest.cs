/*
 * Builds the isDevice request with the password preset; serialId stays null until the caller sets
 * it on @params.
 */
namespace Caltetix.Server.ApiClasses.IsDevice
{
    public class IsDeviceRequest : APIRequestBase
    {
        public Params @params { get; set; }

        public IsDeviceRequest()
        {
            this.method = "isDevice";

            this.@params = new Params()
            {
                password = "<PASSWORD>"
            };
        }
    }
}
