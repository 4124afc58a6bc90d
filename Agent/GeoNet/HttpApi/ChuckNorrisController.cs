/*
 * Exposes one GET route that fetches a random joke from an external JSON service and returns only
 * the joke text with status 200.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;

namespace Agent.GeoNet.HttpApi
{
	public class ChuckNorrisController : ApiController
	{
		[Route("chucknorris")]
      public async Task<IHttpActionResult> GetChuck()
		{
			HttpClient client = new HttpClient();

			HttpResponseMessage response = await client.GetAsync("http://api.icndb.com/jokes/random");
			var responseString = await response.Content.ReadAsStringAsync();
			dynamic data = JsonConvert.DeserializeObject(responseString);
			// The payload is read dynamically, so a response without value.joke fails at runtime,
			// not at compile time.
			string joke = data.value.joke;

         return Content(HttpStatusCode.OK, joke);
		}
	}
}
