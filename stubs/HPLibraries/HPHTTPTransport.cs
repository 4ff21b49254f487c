// Small working replacement of the outside HPHTTPTransport library: builds the text of one
// HTTP/1.1 request.
using System;
using System.Text;

namespace Com.HP.App.HPHTTPTransport
{
    public class HttpRequest
    {
        public enum MethodFilter
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        private string _uri;

        public MethodFilter Method = MethodFilter.GET;

        /// <summary>
        /// Sent as basic authorization when set.
        /// </summary>
        public string Password;

        public string Body;

        public HttpRequest(string uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// Request line, Host, Content-Type and Content-Length when there is a body, blank line, body.
        /// </summary>
        public string Request
        {
            get
            {
                StringBuilder request = new StringBuilder();
                request.Append(Method.ToString() + " " + _uri + " HTTP/1.1\r\n");
                request.Append("Host: localhost\r\n");
                if (Password != null)
                {
                    request.Append("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + Password)) + "\r\n");
                }
                if (Body != null)
                {
                    request.Append("Content-Type: text/xml\r\n");
                    request.Append("Content-Length: " + Encoding.UTF8.GetByteCount(Body) + "\r\n");
                }
                request.Append("\r\n");
                if (Body != null)
                {
                    request.Append(Body);
                }
                return request.ToString();
            }
        }
    }
}
