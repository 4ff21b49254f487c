// Small working replacement of the outside HPProxy library: sends one HTTP request over an open
// stream and reads one HTTP/1.1 response.
using System;
using System.IO;
using System.Text;

namespace Com.HP.App.HPToolkit.HPProxy
{
    public enum HttpProxyReturnValue
    {
        RESULT_SUCCESS,
        RESULT_HTTP_NEED_TO_RECONNECT,
        RESULT_HTTP_ERROR,
        RESULT_NOT_ALL_DATA,
        RESULT_SOCKET_ERROR
    }

    public class HttpProxyResponse
    {
        /// <summary>
        /// The status number as a string, such as "200".
        /// </summary>
        public string ResponseCode;
    }

    public class HttpProxy
    {
        public HttpProxyResponse Response = new HttpProxyResponse();
        public byte[] ResponseData;
        public string RawResponse;
        public string Location;

        /// <summary>
        /// SUCCESS for a complete 2xx response, NEED_TO_RECONNECT for a complete response after which
        /// the device closes the connection, HTTP_ERROR for another complete response, NOT_ALL_DATA
        /// when the response is cut short, SOCKET_ERROR when the stream fails.
        /// </summary>
        public HttpProxyReturnValue DoRequest(Stream stream, string request)
        {
            Response = new HttpProxyResponse();
            ResponseData = null;
            RawResponse = null;
            Location = null;

            try
            {
                byte[] requestBytes = Encoding.UTF8.GetBytes(request);
                stream.Write(requestBytes, 0, requestBytes.Length);
                stream.Flush();

                StringBuilder raw = new StringBuilder();
                string line = ReadLine(stream);
                string[] status = (line == null) ? new string[0] : line.Split(' ');
                if (status.Length < 2)
                {
                    return HttpProxyReturnValue.RESULT_NOT_ALL_DATA;
                }
                Response.ResponseCode = status[1];
                bool closing = status[0].Equals("HTTP/1.0");
                bool chunked = false;
                int contentLength = -1;

                while ((line != null) && (line.Length > 0))
                {
                    raw.Append(line + "\r\n");
                    line = ReadLine(stream);
                    int colon = (line == null) ? -1 : line.IndexOf(':');
                    if (colon > 0)
                    {
                        string name = line.Substring(0, colon).Trim().ToLowerInvariant();
                        string value = line.Substring(colon + 1).Trim();
                        if (name == "content-length")
                        {
                            contentLength = Int32.Parse(value);
                        }
                        else if (name == "transfer-encoding")
                        {
                            chunked = value.ToLowerInvariant().Contains("chunked");
                        }
                        else if (name == "connection")
                        {
                            closing = value.ToLowerInvariant().Equals("close");
                        }
                        else if (name == "location")
                        {
                            Location = value;
                        }
                    }
                }
                if (line == null)
                {
                    return HttpProxyReturnValue.RESULT_NOT_ALL_DATA;
                }

                MemoryStream body = new MemoryStream();
                if (chunked)
                {
                    int size;
                    do
                    {
                        line = ReadLine(stream);
                        if (line == null)
                        {
                            return HttpProxyReturnValue.RESULT_NOT_ALL_DATA;
                        }
                        size = Convert.ToInt32(line.Split(';')[0].Trim(), 16);
                        if (!CopyBytes(stream, body, size) || (ReadLine(stream) == null))
                        {
                            return HttpProxyReturnValue.RESULT_NOT_ALL_DATA;
                        }
                    }
                    while (size > 0);
                }
                else if (contentLength >= 0)
                {
                    if (!CopyBytes(stream, body, contentLength))
                    {
                        return HttpProxyReturnValue.RESULT_NOT_ALL_DATA;
                    }
                }
                else if (!status[1].StartsWith("1") && (status[1] != "204") && (status[1] != "304"))
                {
                    // No length given: the body runs to the end of the connection.
                    stream.CopyTo(body);
                    closing = true;
                }

                ResponseData = body.ToArray();
                RawResponse = raw.ToString() + "\r\n" + Encoding.UTF8.GetString(ResponseData);

                if (closing)
                {
                    return HttpProxyReturnValue.RESULT_HTTP_NEED_TO_RECONNECT;
                }
                return status[1].StartsWith("2") ? HttpProxyReturnValue.RESULT_SUCCESS : HttpProxyReturnValue.RESULT_HTTP_ERROR;
            }
            catch (IOException)
            {
                return HttpProxyReturnValue.RESULT_SOCKET_ERROR;
            }
        }

        /// <summary>
        /// One line without its CR LF, or null when the stream ends first.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int next;
            while ((next = stream.ReadByte()) != '\n')
            {
                if (next < 0)
                {
                    return null;
                }
                line.Append((char)next);
            }
            return line.ToString().TrimEnd('\r');
        }

        private static bool CopyBytes(Stream stream, MemoryStream body, int count)
        {
            byte[] buffer = new byte[4096];
            while (count > 0)
            {
                int read = stream.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (read <= 0)
                {
                    return false;
                }
                body.Write(buffer, 0, read);
                count -= read;
            }
            return true;
        }
    }
}
