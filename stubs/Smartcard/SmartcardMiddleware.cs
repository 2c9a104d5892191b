// Stand-in for the smartcard middleware, which logs on with the inserted card while it sends a
// request. Here it posts the request as it is and returns the reply; the server takes a
// smartcard_prompt request as coming from its card holder.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Smartcard
{
    public static class SmartcardMiddleware
    {
        public static string SendAndReceive(Uri url, string request)
        {
            var web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            byte[] data = Encoding.UTF8.GetBytes(request);
            using (Stream stream = web.GetRequestStream())
                stream.Write(data, 0, data.Length);
            using (WebResponse response = web.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
