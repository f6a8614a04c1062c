/*
 * Sends the HTTP requests for the API classes and converts dates to and from the API's text
 * format. HttpGet and HttpPost each open a WebClient with UTF-8 text and network credentials, put
 * the parameters in the query string, and return the reply body as a string. Only HttpGet turns
 * HTTP failures into WebExceptions with a Japanese hint, keeping the original as the inner
 * exception.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Specialized;
using System.Web;
using System.Globalization;

namespace Talribex.Twitter.Api
{
	static class Utility
	{
		public static string HttpGet(string url, NameValueCollection queryString, string userID, string userPass)
		{
			String result = "";

			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Credentials = new NetworkCredential(userID, userPass);

				// Values are URL-encoded in place in the caller's collection before it is handed
				// to WebClient, so callers pass plain text and the collection holds encoded values
				// after the call.
				for (int i = 0; i < queryString.Keys.Count; i++)
					queryString[queryString.Keys[i]] = HttpUtility.UrlEncode(queryString[queryString.Keys[i]]);

				wc.QueryString = queryString;

				try
				{
					result = wc.DownloadString(url);
				}
				catch (WebException x)
				{
					// Status codes are matched as text inside the exception message; a message
					// holding none of these numbers, such as a network error's, is rethrown as it is.
					if (x.Message.Contains("401"))
						throw new WebException("パスワード、またはIDが間違ってるかも。", x);
					else if (x.Message.Contains("304"))
						throw new WebException("新しい情報はないのかも。", x);
					else if (x.Message.Contains("400"))
						throw new WebException("API の実行回数制限に引っ掛かったのかも。", x);
					else if (x.Message.Contains("403"))
						throw new WebException("権限が無いかも。", x);
					else if (x.Message.Contains("404"))
						throw new WebException("存在しない API を実行しようとしたり、存在しないユーザを引数で指定して API を実行しようとしたのかも。", x);
					else if (x.Message.Contains("500"))
						throw new WebException("Twitter 側で何らかの問題が発生しているのかも。", x);
					else if (x.Message.Contains("502"))
						throw new WebException("Twitter のサーバが止まっている、あるいはメンテ中かも。", x);
					else if (x.Message.Contains("503"))
						throw new WebException("Twitter のサーバの負荷が高すぎて、リクエストを裁き切れない状態になっているのかも。", x);
					else
						throw;
				}
			}

			return result;
		}

		public static string HttpPost(string url, NameValueCollection values, string userID, string userPass)
		{
			// Parameters go into the URL, not the body. For example, a=1 and b="x y" give
			// url?a=1&b=x+y& with a trailing ampersand, and with no values the URL simply ends in
			// "?".
			String requestUrl = url + "?";

			using (WebClient wc = new WebClient())
			{
				wc.Encoding = Encoding.UTF8;
				wc.Credentials = new NetworkCredential(userID, userPass);

				foreach (string key in values.Keys)
				{
					requestUrl = requestUrl + key + "=" + HttpUtility.UrlEncode(values[key]) + "&";
				}

				// UploadData posts a zero-length body. Errors are not mapped here and reach
				// callers as raw WebExceptions.
				var resultArray = wc.UploadData(requestUrl, Encoding.Default.GetBytes(""));

				// UploadData returns bytes, so the reply is decoded as UTF-8 explicitly.
				return Encoding.UTF8.GetString(resultArray);
			}
		}

		/// <summary>
		/// The pattern needs English day and month abbreviations, a numeric offset and the year
		/// last; any other shape throws FormatException.
		/// </summary>
		public static DateTime ConvertDateTime(string dateTime)
		{
			return DateTime.ParseExact(dateTime, "ddd MMM d HH':'mm':'ss zzz yyyy", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
		}

		public static string ConvertDateTime(DateTime dateTime)
		{
			// Converting to UTC first makes the fixed +0000 offset written into the text correct.
			// The day is zero-padded to two digits here, while parsing also accepts one digit.
			return dateTime.ToUniversalTime().ToString("ddd MMM dd HH':'mm':'ss '+0000' yyyy", DateTimeFormatInfo.InvariantInfo);
		}
	}
}
