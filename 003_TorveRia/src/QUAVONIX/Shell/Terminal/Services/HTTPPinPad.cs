/*
 * Sends one HTTP request to the given URL and returns the response body as text, logging and
 * rethrowing any failure.
 */
using QUAVONIX.Shell.Terminal.Interfaces;
using System;
using System.Net.Http;
using System.Text;

namespace QUAVONIX.Shell.Terminal.Services
{
    public class HTTPPinPad : IHTTPPinPad
    {
        public string Request(string host, string httpMethod, string data = null)
        {
            try
            {
                HttpRequestMessage request;

                // Only "get", in any letter case, makes a GET request; every other method string
                // becomes a POST that carries data as a UTF-8 JSON body.
                if (httpMethod.Equals("get", StringComparison.InvariantCultureIgnoreCase))
                {
                    request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Get,
                        RequestUri = new Uri($"{host}")
                    };
                }
                else
                {
                    request = new HttpRequestMessage
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri($"{host}"),
                        Content = new StringContent(data, Encoding.UTF8, "application/json")
                    };
                }

                // A new client is made for each call, with a 15-minute timeout, and is disposed
                // once the body has been read.
                using (var client = new HttpClient()
                {
                    Timeout = new TimeSpan(0, 15, 0)
                })
                {
                    // Blocks on both async steps. The body is returned whatever the HTTP status
                    // code, because SendAsync does not throw on error codes.
                    var response = client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                    return response;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e);
                throw e;
            }
        }
    }
}
