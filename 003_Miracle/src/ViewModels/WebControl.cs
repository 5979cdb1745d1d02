/*
 * Wraps the platform IWebRequest service for GET and POST calls; the four transport methods turn
 * any exception into false or null. GetNCdata and PushStatus post to the status URL and session id
 * parsed from CurrentUrl, so CurrentUrl must hold a page URL that carries both items.
 * GetServerLanguages posts to the fixed status address instead.
 */
using Miracle.Services;
using Miracle.Utils;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Miracle.ViewModels
{
    public class WebControl
	{
		private readonly IWebRequest webRequest;

		public static readonly string MainUrl = "http://service.example/codemaster-m/main.aspx";
		public static readonly string StatusUrl = "http://service.example/codemaster-m/status.aspx";

		public static readonly string PushStatusKey = "pushStatus";
		public static readonly string StatusUrlKey = "statusURL";
		public static readonly string NCdataKey = "requestNCdata";
		public static readonly string SessionIdKey = "sessionID";
		public static readonly string LanguageKey = "requestLanguageList";

		public string CurrentUrl { get; set; } = string.Empty;

		public WebControl()
		{
			webRequest = DependencyService.Get<IWebRequest>();
		}

		/// <summary>
		/// Unlike the other methods, this calls webRequest without ?., so a missing service raises
		/// an exception that is caught and returned as false.
		/// </summary>
		public bool Write(string url)
		{
			try
			{
				webRequest.Write(url);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public string Read(string url)
		{
			try
			{
				return webRequest?.Read(url);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public bool WritePost(string url, Dictionary<string, string> data)
		{
			try
			{
				webRequest?.WritePost(url, data);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public string ReadPost(string url, Dictionary<string, string> data)
		{
			try
			{
				// Returns null both when the service is missing and when the request throws, so
				// callers cannot tell these cases apart.
				return webRequest?.ReadPost(url, data);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Posts the session id with an empty requestNCdata field and extracts the data from the
		/// returned HTML.
		/// </summary>
		public string GetNCdata()
		{
			var statusUrl = StringParser.ParseItemFromUrl(CurrentUrl, StatusUrlKey);
			var sid = StringParser.ParseItemFromUrl(CurrentUrl, SessionIdKey);

			return StringParser.GetNCdataFromHtml(ReadPost(statusUrl, new Dictionary<string, string>() { [SessionIdKey] = sid, [NCdataKey] = string.Empty }));
        }

		public void PushStatus(string data)
		{
			var statusUrl = StringParser.ParseItemFromUrl(CurrentUrl, StatusUrlKey);
			var sid = StringParser.ParseItemFromUrl(CurrentUrl, SessionIdKey);
			// The WritePost result is ignored, so a failed push goes unnoticed.
			WritePost(statusUrl, new Dictionary<string, string>() { [SessionIdKey] = sid, [PushStatusKey] = data });
		}

		public Dictionary<string, string> GetServerLanguages()
		{
			try
			{
				// If the request or the parsing throws, an empty dictionary is returned;
				// MainControl treats that as the languages not being loaded yet.
				return StringParser.GetLanguagesFromHtml(ReadPost(StatusUrl, new Dictionary<string, string>() { [LanguageKey] = string.Empty }));
			}
			catch (Exception)
			{
				return new Dictionary<string, string>();
			}
		}
	}
}
