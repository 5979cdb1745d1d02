/*
 * Web access: Read and ReadPost return response text, Write and WritePost return nothing, and the
 * Post variants send key-value data.
 */
using System.Collections.Generic;

namespace Miracle.Services
{
    public interface IWebRequest
    {
        string Read(string url);

        string ReadPost(string url, Dictionary<string, string> data);

        void Write(string url);

        void WritePost(string url, Dictionary<string, string> data);
    }
}
