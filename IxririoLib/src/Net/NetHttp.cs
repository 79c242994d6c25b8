/*
 * Small static helpers for plain HTTP GET and form POST calls that return the response body as a
 * string, or null when the status is not 200. Both build their parameter string with ToQueryStr.
 * GET appends it to the URL, while POST sends it as an x-www-form-urlencoded body through the
 * overload that takes a prepared request. GET also undoes gzip content encoding before decoding
 * the body as UTF-8.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Web;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace Ixririo.Lib.Net
{
	public class NetHttp
	{
		private static readonly Encoding ENCODE = Encoding.GetEncoding("UTF-8");

		public static string Get(string url)
		{
			return Get(url, null);
		}
		
		public static string Get(string url, Dictionary<string,string> param)
		{
			if (param != null) {
				// Parameters with null values are dropped by ToQueryStr; an empty dictionary still
				// appends a bare "?".
				url += "?" + ToQueryStr(param);
			}
			HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
			HttpWebResponse res = (HttpWebResponse)req.GetResponse();

			// A non-200 status is reported as null rather than as an exception, and the response
			// is closed first.
			if (res.StatusCode != HttpStatusCode.OK) {
				res.Close();
				return null;
			}

			using (Stream resStream = res.GetResponseStream()) {
				Stream stream;
				// The Content-Encoding header is lowercased before matching, so "GZIP" is also
				// decompressed; any other encoding is read as it arrives.
				if (res.ContentEncoding.ToLower().Contains("gzip")) {
					stream = new GZipStream(resStream, CompressionMode.Decompress);
				} else {
					stream = resStream;
				}
				using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
					return reader.ReadToEnd();
				}
			}
		}
		
		/// <summary>
		/// The caller must have set the method, content type and length on req; this overload only
		/// writes postData and reads the reply.
		/// </summary>
		public static string Post(HttpWebRequest req, byte[] postData)
		{
			using (Stream reqStream = req.GetRequestStream()) {
				reqStream.Write(postData,0,postData.Length);
			}

			HttpWebResponse res = (HttpWebResponse)req.GetResponse();
			// Any status other than 200 gives null; otherwise the whole body is decoded with the
			// shared UTF-8 encoding.
			if (res.StatusCode != HttpStatusCode.OK) {
				return null;
			}
			using (Stream resStream = res.GetResponseStream()) {
				StreamReader reader = new StreamReader(resStream, ENCODE) ;
				String str = reader.ReadToEnd() ;
				return str ;
			}
		}

		public static string Post(string url, Dictionary<string,string> param)
		{
			// The body is the same name=value string used for GET, turned into ASCII bytes;
			// ContentLength is then taken from that byte count.
			byte[] postData = Encoding.ASCII.GetBytes(ToQueryStr(param)) ;
			
			HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url) ;
			req.Method = "POST" ;
			req.ContentType = "application/x-www-form-urlencoded" ;
			req.ContentLength = postData.Length ;
			// Timeout is in milliseconds, so the request waits up to 20 seconds for the response.
			req.Timeout = 20000 ;
			
			return Post(req, postData) ;
		}

		private static string ToQueryStr(Dictionary<string,string> param)
		{
			StringBuilder sb = new StringBuilder() ;
			// Keys are appended as they are, and values are URL-encoded as UTF-8; for example
			// {a:"x y", b:null, c:"1"} gives "a=x+y&c=1".
			foreach (KeyValuePair<string, string> pair in param) {
				string name = pair.Key ;
				String value = pair.Value ;
				if (value != null) {
					// The separator goes before every pair except the first written one, so
					// skipped null values never leave a stray "&".
					if (sb.Length != 0) {
						sb.Append("&") ;
					}
					sb.Append(name) ;
					sb.Append("=") ;
					sb.Append(HttpUtility.UrlEncode(value, ENCODE));
					
				}
			}
			return sb.ToString();
		}

	}
}
