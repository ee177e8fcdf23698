using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.Exceptions;

namespace Brarovo.Front.Api.EfstaSk
{
	/// <summary>
	/// Sends fiscal data as JSON over plain HTTP to the host and port from the configuration;
	/// audits and configurations that fail to send go to the cache for retry.
	/// </summary>
	internal static class EfstaSkService
	{
		private static Uri GetFullUrl(string pathValue)
		{
			UriBuilder uriBuilder = new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue);
			return uriBuilder.Uri;
		}

		private static Uri GetFullUrl(string pathValue, string extraValue)
		{
			UriBuilder uriBuilder = new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue, extraValue);
			return uriBuilder.Uri;
		}

		public static EfstaSkProtocol.RootTransactionCompletion Register(EfstaSkProtocol.Transaction tra)
		{
			return EfstaSkService.Register<EfstaSkProtocol.RootTransactionCompletion>(new
			{
				RootTransactionC = tra
			});
		}

		public static void RegisterAudit(EfstaSkProtocol.AuditEvent auditEvent, IUser user = null, params object[] descriptionParams)
		{
			EfstaSkProtocol.Audit audit = EfstaSkProtocol.Factory.CreateAudit(auditEvent, user, descriptionParams);
			// While the cache still holds earlier items the new audit is queued behind them
			// instead of being sent, which keeps the order of audits.
			bool flag = EfstaSkPlugin.CacheService.CacheIfNotEmpty(audit);
			if (!flag)
			{
				try
				{
					EfstaSkService.CheckError(EfstaSkService.Register<EfstaSkProtocol.RootAuditCompletion>(new
					{
						RootAuditC = audit
					}).AuditC.Result);
				}
				catch (Exception ex)
				{
					Log.Error(string.Concat(new string[]
					{
						"Couldn't send audit. ",
						ex.GetType().FullName,
						": ",
						ex.Message
					}));
					// Any failure, including an error result from CheckError, caches the audit
					// instead of throwing to the caller.
					EfstaSkPlugin.CacheService.CacheAndDelayIfEmpty(audit);
				}
			}
		}

		/// <summary>
		/// Retry path: unlike RegisterAudit it neither checks the result nor caches, leaving that
		/// to the caller.
		/// </summary>
		public static EfstaSkProtocol.RootAuditCompletion ResendAudit(EfstaSkProtocol.Audit audit)
		{
			return EfstaSkService.Register<EfstaSkProtocol.RootAuditCompletion>(new
			{
				RootAuditC = audit
			});
		}

		private static TResponse Register<TResponse>(object requestDto)
		{
			return EfstaSkService.Call<TResponse>(requestDto, EfstaSkService.GetFullUrl("register"), "POST", "Register", null, true);
		}

		public static EfstaSkProtocol.RootTransactionCompletion RegisterVoid(EfstaSkProtocol.Transaction tra)
		{
			return EfstaSkService.Call<EfstaSkProtocol.RootTransactionCompletion>(new
			{
				RootTransactionC = tra
			}, EfstaSkService.GetFullUrl("register/void"), "POST", "RegisterVoid", null, true);
		}

		public static void Configure()
		{
			EfstaSkProtocol.Configuration configuration = EfstaSkProtocol.Factory.CreateConfiguration();
			// Same rule as for audits: the new configuration is queued while older items wait in
			// the cache.
			bool flag = EfstaSkPlugin.CacheService.CacheIfNotEmpty(configuration);
			if (!flag)
			{
				try
				{
					EfstaSkService.CheckError(EfstaSkService.Call<EfstaSkProtocol.ConfigurationCompletion>(new
					{
						RootCfgC = configuration
					}, EfstaSkService.GetEfrCfgUrl(configuration, true), "POST", "Configure", null, true).Result);
				}
				catch (Exception ex)
				{
					Log.Error(string.Concat(new string[]
					{
						"Couldn't send cfg. ",
						ex.GetType().FullName,
						": ",
						ex.Message
					}));
					EfstaSkPlugin.CacheService.CacheAndDelayIfEmpty(configuration);
				}
			}
		}

		/// <summary>
		/// Retry path for a cached configuration; errors propagate to the caller.
		/// </summary>
		public static EfstaSkProtocol.ConfigurationCompletion Reconfigure(EfstaSkProtocol.Configuration cfg)
		{
			return EfstaSkService.Call<EfstaSkProtocol.ConfigurationCompletion>(new
			{
				RootCfgC = cfg
			}, EfstaSkService.GetEfrCfgUrl(cfg, false), "POST", "Reconfigure", null, true);
		}

		/// <summary>
		/// Asks the service with a 2000 ms timeout whether per-terminal configuration is in use. If
		/// RN_TT is false the default "?RN=def" target is used, otherwise location and terminal are
		/// joined, e.g. "?RN=12_3".
		/// </summary>
		private static Uri GetEfrCfgUrl(EfstaSkProtocol.Configuration cfg, bool logFullInfo = true)
		{
			EfstaSkProtocol.ConfigurationCompletion configurationCompletion = EfstaSkService.Call<EfstaSkProtocol.ConfigurationCompletion>(null, EfstaSkService.GetFullUrl("cfg", "?RN=def"), "GET", "GetEfrCfgUrl", new int?(2000), logFullInfo);
			bool flag = !configurationCompletion.RN_TT;
			Uri fullUrl;
			if (flag)
			{
				fullUrl = EfstaSkService.GetFullUrl("cfg", "?RN=def");
			}
			else
			{
				fullUrl = EfstaSkService.GetFullUrl("cfg", "?RN=" + cfg.Store.TransactionLocation + "_" + cfg.Terminal.TransactionTerminal);
			}
			return fullUrl;
		}

		public static EfstaSkProtocol.EfrState GetEfrState(bool logFullInfo = true)
		{
			// Uses a 2000 ms timeout so a status check fails fast when the service is not
			// reachable.
			return EfstaSkService.Call<EfstaSkProtocol.EfrState>(null, EfstaSkService.GetFullUrl("state"), "GET", "GetEfrState", new int?(2000), logFullInfo);
		}

		/// <summary>
		/// Any result code other than OK is logged and thrown as DeviceException, with the
		/// service's user message or a generic text. An OK result that still carries messages
		/// is only logged as a warning.
		/// </summary>
		public static void CheckError(EfstaSkProtocol.Result result)
		{
			bool flag = result.ResultCode != EfstaSkProtocol.ResultCode.OK;
			if (flag)
			{
				Log.Error(string.Concat(new string[]
				{
					"Error occured.",
					Environment.NewLine,
					string.Format("  ResultCode: {0}{1}", result.ResultCode, Environment.NewLine),
					"  ErrorCode: ",
					result.ErrorCodeStr,
					Environment.NewLine,
					"  UserMessage: ",
					result.UserMessage,
					Environment.NewLine,
					"  DebugMessage:",
					Environment.NewLine,
					"    ",
					string.Join<string>(Environment.NewLine + "    ", result.DebugMessage ?? new List<string>())
				}));
				throw new DeviceException(result.UserMessage ?? EfstaSkResources.EfrDataExchangeError, Array.Empty<object>());
			}
			bool flag2 = result.ErrorCodeStr != null || result.UserMessage != null || result.DebugMessage != null;
			if (flag2)
			{
				Log.Warn(string.Concat(new string[]
				{
					"Warning occured.",
					Environment.NewLine,
					string.Format("  ResultCode: {0}{1}", result.ResultCode, Environment.NewLine),
					"  ErrorCode: ",
					result.ErrorCodeStr,
					Environment.NewLine,
					"  UserMessage: ",
					result.UserMessage,
					Environment.NewLine,
					"  DebugMessage:",
					Environment.NewLine,
					"    ",
					string.Join<string>(Environment.NewLine + "    ", result.DebugMessage ?? new List<string>())
				}));
			}
		}

		/// <summary>
		/// callerName is filled from the calling member unless passed, and only appears in the log
		/// line; logFullInfo controls how much of the request and response is logged.
		/// </summary>
		private static TResponse Call<TResponse>(object requestDto, Uri url, string httpMethod = "POST", [CallerMemberName] string callerName = null, int? timeout = null, bool logFullInfo = true)
		{
			Log.Info(string.Format("{0}.{1} {2} {3}", new object[]
			{
				"EfstaSkService",
				callerName,
				httpMethod,
				url
			}));
			string text = JsonHelper.SerializeToJson(requestDto, logFullInfo);
			// Despite its name, PostRequest also builds GET requests; the body is written only for
			// POST.
			HttpWebRequest httpWebRequest = EfstaSkService.PostRequest(url, text, httpMethod, timeout, logFullInfo);
			string text2 = EfstaSkService.GetResponse(httpWebRequest, logFullInfo);
			return JsonHelper.DeserializeFromJson<TResponse>(text2, logFullInfo);
		}

		private static HttpWebRequest PostRequest(Uri url, string data, string httpMethod, int? timeoutInMilliseconds = null, bool logFullInfo = true)
		{
			HttpWebRequest httpWebRequest;
			try
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Method = httpMethod;
				// Without a timeout the framework default of HttpWebRequest applies.
				bool flag = timeoutInMilliseconds != null;
				if (flag)
				{
					httpWebRequest.Timeout = timeoutInMilliseconds.Value;
				}
				bool flag2 = httpMethod == "POST";
				if (flag2)
				{
					httpWebRequest.ContentType = "application/json; encoding='utf-8'";
					byte[] bytes = Encoding.UTF8.GetBytes(data);
					// ContentLength must be the UTF-8 byte count, not the string length, or
					// multi-byte text would be cut off.
					httpWebRequest.ContentLength = (long)bytes.Length;
					using (Stream requestStream = httpWebRequest.GetRequestStream())
					{
						requestStream.Write(bytes, 0, bytes.Length);
					}
				}
			}
			catch (Exception ex)
			{
				string text = "EfstaSkService.PostRequest.";
				if (logFullInfo)
				{
					Log.Error(text, ex);
				}
				else
				{
					Log.Error(string.Concat(new string[]
					{
						text,
						" ",
						ex.GetType().FullName,
						": ",
						ex.Message
					}));
				}
				throw;
			}
			return httpWebRequest;
		}

		private static string GetResponse(HttpWebRequest request, bool logFullInfo = true)
		{
			string text;
			try
			{
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
				{
					text = EfstaSkService.GetResponse(httpWebResponse);
				}
			}
			catch (WebException ex)
			{
				// An HTTP error status still carries a body, so it is logged and then read and
				// returned as the normal response, letting the JSON result report the error.
				bool flag = ex.Response != null;
				string text2;
				if (flag)
				{
					HttpWebResponse httpWebResponse2 = (HttpWebResponse)ex.Response;
					text2 = string.Format("{0}.{1}.", "EfstaSkService", "GetResponse") + " " + string.Format("{0}: {1}, ", "WebExceptionStatus", ex.Status) + string.Format("{0}: ({1}) {2}.", "HttpStatusCode", (int)httpWebResponse2.StatusCode, httpWebResponse2.StatusCode);
					if (logFullInfo)
					{
						Log.Error(text2, ex);
					}
					else
					{
						Log.Error(string.Concat(new string[]
						{
							text2,
							" ",
							ex.GetType().FullName,
							": ",
							ex.Message
						}));
					}
					try
					{
						text = EfstaSkService.GetResponse(httpWebResponse2);
					}
					catch (Exception ex2)
					{
						bool flag2 = logFullInfo;
						if (flag2)
						{
							Log.Error("EfstaSkService.GetResponse.", ex2);
						}
						else
						{
							Log.Error(string.Concat(new string[]
							{
								"EfstaSkService.GetResponse. ",
								ex2.GetType().FullName,
								": ",
								ex2.Message
							}));
						}
						throw;
					}
				}
				else
				{
					// With no response at all (connection or timeout) the WebException is
					// rethrown.
					text2 = string.Format("{0}.{1}.", "EfstaSkService", "GetResponse") + " " + string.Format("{0}: {1}.", "WebExceptionStatus", ex.Status);
					if (logFullInfo)
					{
						Log.Error(text2, ex);
					}
					else
					{
						Log.Error(string.Concat(new string[]
						{
							text2,
							" ",
							ex.GetType().FullName,
							": ",
							ex.Message
						}));
					}
					throw;
				}
			}
			catch (Exception ex3)
			{
				bool flag3 = logFullInfo;
				if (flag3)
				{
					Log.Error("EfstaSkService.GetResponse.", ex3);
				}
				else
				{
					Log.Error(string.Concat(new string[]
					{
						"EfstaSkService.GetResponse. ",
						ex3.GetType().FullName,
						": ",
						ex3.Message
					}));
				}
				throw;
			}
			return text;
		}

		private static string GetResponse(HttpWebResponse response)
		{
			string text;
			using (Stream responseStream = response.GetResponseStream())
			{
				// StreamReader defaults to UTF-8 with byte order mark detection.
				using (StreamReader streamReader = new StreamReader(responseStream))
				{
					text = streamReader.ReadToEnd();
				}
			}
			return text;
		}
	}
}
