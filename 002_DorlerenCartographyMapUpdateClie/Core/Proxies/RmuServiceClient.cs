namespace Dorleren.Cartography.MapUpdate.Client.Core.Proxies.RMUWebService
{
    using System.Configuration;
    using System.Net;
    using System.Xml.Serialization;

    /// <summary>
    /// Client of the map-update web service: each request is XML-serialised and POSTed to
    /// &lt;RmuServiceUrl&gt;/&lt;operation&gt;, and the XML answer is deserialised.
    /// </summary>
    public static class RmuServiceClient
    {
        /// <summary>
        /// Gets the service URL, the RmuServiceUrl app setting.
        /// </summary>
        public static string Url
        {
            get { return (ConfigurationManager.AppSettings["RmuServiceUrl"] ?? string.Empty).TrimEnd('/'); }
        }

        /// <summary>
        /// Sends the request to the operation and returns its answer.
        /// </summary>
        /// <typeparam name="T">The type of the answer.</typeparam>
        /// <param name="operation">The operation name.</param>
        /// <param name="request">The request object.</param>
        /// <returns>The answer.</returns>
        public static T Call<T>(string operation, object request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(Url + "/" + operation);
            webRequest.Method = "POST";
            webRequest.ContentType = "text/xml; charset=utf-8";
            using (var stream = webRequest.GetRequestStream())
            {
                new XmlSerializer(request.GetType()).Serialize(stream, request);
            }

            using (var response = webRequest.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
