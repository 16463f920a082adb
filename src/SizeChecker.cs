/*
 * Gets the size of a resource over HTTP by returning the response's Content-Length. When the reply
 * is an HTML page that contains an iframe, it follows the iframe's src and asks again. Pages
 * without an iframe and all exceptions give 0.
 */
using System;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace NetLib
{
    public class SizeChecker
    {
        private int Depth = 0;

        public SizeChecker()
        {

        }

        public long GetSize(Uri Url)
        {
            try
            {
                HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(Url);
                myRequest.Timeout = 10000;
                using HttpWebResponse myResponse = (HttpWebResponse)myRequest.GetResponse();
                if (myResponse.ContentType.StartsWith("text/html"))
                {
                    using StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                    string str = sr.ReadToEnd();
                    // Takes the first iframe tag with a double-quoted src attribute; other quoting
                    // styles do not match.
                    Match m = Regex.Match(str, "<iframe (?:[^>]+ )?src=\"([^\"]+)\"");

                    if (m.Success)
                    {
                        if (Depth++ == 5)
                        {
                            return 0;
                        }
                        return GetSize(new Uri(Url, m.Groups[1].Value));
                    }


                    return 0;
                }

                // HttpWebResponse gives -1 when the server sends no Content-Length, and that value
                // is returned unchanged.
                return myResponse.ContentLength;
            }
            catch (Exception)
            {
                return 0;
            }
            finally
            {
                Depth = 0;
            }
        }
    }
}
