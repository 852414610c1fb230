using System.Web.Http;

namespace CyneRex.AI.Chat.Api
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Maps the [Route] attributes of the controllers; formatters set here would be cleared by
        /// the caller.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
