/*
 * Turns key/value pairs into an application/x-www-form-urlencoded request body stored as a byte
 * array. The constructor builds the bytes once through GetContentByteArray, then sets the content
 * type header.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Puffin
{
    public class LongFormUrlEncodedContent : System.Net.Http.ByteArrayContent
    {
        public LongFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
            : base(GetContentByteArray(nameValueCollection))
        {
            this.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

        }
        
        static byte[] GetContentByteArray(IEnumerable<KeyValuePair<string,string>> nameValueCollection)
        {
            if(nameValueCollection == null)
            {
                throw new ArgumentNullException("nameValueCollection");
            }

            StringBuilder sb = new StringBuilder();
            foreach(KeyValuePair<string,string> pair in nameValueCollection)
            {
                // The '&' goes before every pair except the first, so the pairs (a,1) and
                // (b,empty) give "a=1&b=".
                if(sb.Length>0)
                {
                    sb.Append('&');
                }

                sb.Append(Encode(pair.Key));
                sb.Append('=');
                sb.Append(Encode(pair.Value));
            }

            // The bytes follow Encoding.Default rather than a fixed encoding.
            return Encoding.Default.GetBytes(sb.ToString());
        }

        static string Encode(string data)
        {
            // Null and empty both encode to an empty string, so a pair with a null value still
            // writes its key and '='.
            if(string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }
            return System.Net.WebUtility.UrlEncode(data).Replace("%20", "+");
        }
    }
}
