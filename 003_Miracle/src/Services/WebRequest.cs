/*
 * Wraps HTTP calls behind IWebRequest. GET calls either return the response body as text or send
 * the request and close the response. POST calls send a dictionary as form fields through one
 * private helper and decode the reply bytes as UTF-8.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Miracle.Services
{
    public class WebRequest : IWebRequest
    {
        public string Read(string url)
        {
            using (WebResponse response = System.Net.WebRequest.Create(new Uri(url)).GetResponse())
            {
                // StreamReader defaults to UTF-8 and detects a byte-order mark, so GET bodies in
                // another encoding without a mark are decoded as UTF-8.
                StreamReader streamReader = new StreamReader(response.GetResponseStream());
                string str = streamReader.ReadToEnd();
                response.Close();

                return str;
            }
        }

        public void Write(string url)
        {
            // Only the request matters here; the response body is never read.
            using (WebResponse response = System.Net.WebRequest.Create(new Uri(url)).GetResponse())
            {
                response.Close();
            }
        }

        public string ReadPost(string url, Dictionary<string, string> data)
        {
            var responseByte = Post(url, data);
            var str = Encoding.UTF8.GetString(responseByte);
            return str;
        }

        public void WritePost(string url, Dictionary<string, string> data)
        {
            var responseByte = Post(url, data);
            var _ = Encoding.UTF8.GetString(responseByte);
        }

        private byte[] Post(string url, Dictionary<string, string> data)
        {

            using (WebClient client = new WebClient())
            {
                var postData = new NameValueCollection();

                // Each dictionary entry becomes one form field, and since dictionary keys are
                // unique no field overwrites another.
                foreach(var param in data)
                {
                    postData[param.Key] = param.Value;
                }

                return client.UploadValues(url, "POST", postData);
            }
        }
    }
}
