/*
 * Supplies an HttpMessageHandler, the stage through which an HttpClient sends its requests.
 */
using System.Net.Http;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHttpClientFactory
{
	HttpMessageHandler GetHttpClientHandler();
}
