/*
 * Exchanges JSON with the local fiscal service over plain HTTP at the configured host and port,
 * and turns its replies into protocol objects. Every call goes through Call, which serializes the
 * request, writes it with PostRequest, reads the body with GetResponse and deserializes it. Audits
 * and configurations are first offered to the plugin's cache. When CacheIfNotEmpty returns true
 * the item is left there; otherwise it is sent now, and a failed send caches it for later
 * delivery. CheckError turns any non-OK result into a DeviceException.
 */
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
	internal static class EfstaSkService
	{
		private static Uri GetFullUrl(string pathValue)
		{
			// Host and port are read from ConfigService on every call, so a changed configuration
			// applies to the next request.
			return new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue).Uri;
		}

		private static Uri GetFullUrl(string pathValue, string extraValue)
		{
			// extraValue becomes the query part, for example "?RN=def".
			return new UriBuilder(Uri.UriSchemeHttp, ConfigService.Config.Host, ConfigService.Config.Port, pathValue, extraValue).Uri;
		}

		public static EfstaSkProtocol.RootTransactionCompletion Register(EfstaSkProtocol.Transaction tra)
		{
			return Register<EfstaSkProtocol.RootTransactionCompletion>(new
			{
				RootTransactionC = tra
			});
		}

		public static void RegisterAudit(EfstaSkProtocol.AuditEvent auditEvent, IUser user = null, params object[] descriptionParams)
		{
			EfstaSkProtocol.Audit audit = EfstaSkProtocol.Factory.CreateAudit(auditEvent, user, descriptionParams);
			if (!EfstaSkPlugin.CacheService.CacheIfNotEmpty(audit))
			{
				try
				{
					CheckError(Register<EfstaSkProtocol.RootAuditCompletion>(new
					{
						RootAuditC = audit
					}).AuditC.Result);
				}
				catch (Exception ex)
				{
					Log.Error("Couldn't send audit. " + ex.GetType().FullName + ": " + ex.Message);
					// Any failure, including a DeviceException thrown by CheckError, is logged and
					// the audit is cached, so a failed send does not reach the caller.
					EfstaSkPlugin.CacheService.CacheAndDelayIfEmpty(audit);
				}
			}
		}

		/// <summary>
		/// Sends directly, bypassing the cache and CheckError, and leaves inspecting the completion
		/// to the caller.
		/// </summary>
		public static EfstaSkProtocol.RootAuditCompletion ResendAudit(EfstaSkProtocol.Audit audit)
		{
			return Register<EfstaSkProtocol.RootAuditCompletion>(new
			{
				RootAuditC = audit
			});
		}

		private static TResponse Register<TResponse>(object requestDto)
		{
			return Call<TResponse>(requestDto, GetFullUrl("register"));
		}

		/// <summary>
		/// Sends the same body as Register, but to the "register/void" path.
		/// </summary>
		public static EfstaSkProtocol.RootTransactionCompletion RegisterVoid(EfstaSkProtocol.Transaction tra)
		{
			return Call<EfstaSkProtocol.RootTransactionCompletion>(new
			{
				RootTransactionC = tra
			}, GetFullUrl("register/void"));
		}

		public static void Configure()
		{
			EfstaSkProtocol.Configuration configuration = EfstaSkProtocol.Factory.CreateConfiguration();
			if (!EfstaSkPlugin.CacheService.CacheIfNotEmpty(configuration))
			{
				try
				{
					// GetEfrCfgUrl makes its own GET first, so one Configure call costs two HTTP
					// requests.
					CheckError(Call<EfstaSkProtocol.ConfigurationCompletion>(new
					{
						RootCfgC = configuration
					}, GetEfrCfgUrl(configuration, true)).Result);
				}
				catch (Exception ex)
				{
					Log.Error("Couldn't send cfg. " + ex.GetType().FullName + ": " + ex.Message);
					EfstaSkPlugin.CacheService.CacheAndDelayIfEmpty(configuration);
				}
			}
		}

		public static EfstaSkProtocol.ConfigurationCompletion Reconfigure(EfstaSkProtocol.Configuration cfg)
		{
			// Passing false only makes the preliminary GET log failures in the compact form; this
			// POST still uses full logging.
			return Call<EfstaSkProtocol.ConfigurationCompletion>(new
			{
				RootCfgC = cfg
			}, GetEfrCfgUrl(cfg, false));
		}

		private static Uri GetEfrCfgUrl(EfstaSkProtocol.Configuration cfg, bool logFullInfo = true)
		{
			// Queries the default slot with a 2000 ms timeout. If RN_TT is false, configuration
			// goes to RN=def. Otherwise the key joins location and terminal, so location "S1" and
			// terminal "T2" give "?RN=S1_T2".
			EfstaSkProtocol.ConfigurationCompletion configurationCompletion = Call<EfstaSkProtocol.ConfigurationCompletion>(null, GetFullUrl("cfg", "?RN=def"), "GET", timeout: 2000, logFullInfo: logFullInfo);
			if (!configurationCompletion.RN_TT)
			{
				return GetFullUrl("cfg", "?RN=def");
			}
			else
			{
				return GetFullUrl("cfg", "?RN=" + cfg.Store.TransactionLocation + "_" + cfg.Terminal.TransactionTerminal);
			}
		}

		public static EfstaSkProtocol.EfrState GetEfrState(bool logFullInfo = true)
		{
			// A 2000 ms timeout keeps a state check from blocking for the default request timeout
			// when the service is unreachable.
			return Call<EfstaSkProtocol.EfrState>(null, GetFullUrl("state"), "GET", timeout: 2000, logFullInfo: logFullInfo);
		}

		/// <summary>
		/// Any result code other than OK is logged and thrown as DeviceException, with the
		/// service's user message or a generic text. An OK result that still carries messages
		/// is only logged as a warning.
		/// </summary>
		public static void CheckError(EfstaSkProtocol.Result result)
		{
			if (result.ResultCode != EfstaSkProtocol.ResultCode.OK)
			{
				Log.Error("Error occured." + Environment.NewLine +
					$"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
					"  ErrorCode: " + result.ErrorCodeStr + Environment.NewLine +
					"  UserMessage: " + result.UserMessage + Environment.NewLine +
					"  DebugMessage:" + Environment.NewLine +
					"    " + string.Join(Environment.NewLine + "    ", result.DebugMessage ?? new List<string>()));
				throw new DeviceException(result.UserMessage ?? EfstaSkResources.EfrDataExchangeError);
			}
			if (result.ErrorCodeStr != null || result.UserMessage != null || result.DebugMessage != null)
			{
				Log.Warn("Warning occured." + Environment.NewLine +
					$"  ResultCode: {result.ResultCode}{Environment.NewLine}" +
					"  ErrorCode: " + result.ErrorCodeStr + Environment.NewLine +
					"  UserMessage: " + result.UserMessage + Environment.NewLine +
					"  DebugMessage:" + Environment.NewLine +
					"    " + string.Join(Environment.NewLine + "    ", result.DebugMessage ?? new List<string>()));
			}
		}

		/// <summary>
		/// CallerMemberName fills callerName with the immediate caller. Requests routed through the
		/// private Register&lt;TResponse&gt; therefore log as "Register", not as the public method
		/// name.
		/// </summary>
		private static TResponse Call<TResponse>(object requestDto, Uri url, string httpMethod = "POST", [CallerMemberName] string callerName = null, int? timeout = null, bool logFullInfo = true)
		{
			Log.Info($"{nameof(EfstaSkService)}.{callerName} {httpMethod} {url}");
			// A GET still serializes the null request, but PostRequest writes a body only for
			// POST.
			string requestJson = JsonHelper.SerializeToJson(requestDto, logFullInfo);
			HttpWebRequest httpWebRequest = PostRequest(url, requestJson, httpMethod, timeout, logFullInfo);
			string responseJson = GetResponse(httpWebRequest, logFullInfo);
			return JsonHelper.DeserializeFromJson<TResponse>(responseJson, logFullInfo);
		}

		private static HttpWebRequest PostRequest(Uri url, string data, string httpMethod, int? timeoutInMilliseconds = null, bool logFullInfo = true)
		{
			HttpWebRequest httpWebRequest;
			try
			{
				httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Method = httpMethod;
				if (timeoutInMilliseconds != null)
				{
					// Without a value, HttpWebRequest keeps its default timeout of 100 seconds.
					httpWebRequest.Timeout = timeoutInMilliseconds.Value;
				}
				if (httpMethod == "POST")
				{
					httpWebRequest.ContentType = "application/json; encoding='utf-8'";
					byte[] bytes = Encoding.UTF8.GetBytes(data);
					// ContentLength counts UTF-8 bytes rather than characters, so "é" adds 2.
					httpWebRequest.ContentLength = bytes.Length;
					using (Stream requestStream = httpWebRequest.GetRequestStream())
					{
						requestStream.Write(bytes, 0, bytes.Length);
					}
				}
			}
			catch (Exception ex)
			{
				const string message = "EfstaSkService.PostRequest.";
				if (logFullInfo)
				{
					Log.Error(message, ex);
				}
				else
				{
					Log.Error(message + " " + ex.GetType().FullName + ": " + ex.Message);
				}
				// Rethrown after logging so Call and its callers receive the original exception.
				throw;
			}
			return httpWebRequest;
		}

		private static string GetResponse(HttpWebRequest request, bool logFullInfo = true)
		{
			try
			{
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
				{
					return GetResponse(httpWebResponse);
				}
			}
			catch (WebException ex)
			{
				string message;
				if (ex.Response != null)
				{
					HttpWebResponse errorResponse = (HttpWebResponse)ex.Response;
					message = $"{nameof(EfstaSkService)}.{nameof(GetResponse)}. {nameof(WebExceptionStatus)}: {ex.Status}, {nameof(HttpStatusCode)}: ({(int)errorResponse.StatusCode}) {errorResponse.StatusCode}.";
					if (logFullInfo)
					{
						Log.Error(message, ex);
					}
					else
					{
						Log.Error(message + " " + ex.GetType().FullName + ": " + ex.Message);
					}
					try
					{
						// The body of an HTTP error response is returned like a normal reply. The
						// service's JSON result can then be deserialized and judged by CheckError
						// instead of surfacing as a WebException.
						return GetResponse(errorResponse);
					}
					catch (Exception readException)
					{
						if (logFullInfo)
						{
							Log.Error("EfstaSkService.GetResponse.", readException);
						}
						else
						{
							Log.Error("EfstaSkService.GetResponse. " + readException.GetType().FullName + ": " + readException.Message);
						}
						throw;
					}
				}
				else
				{
					// With no response, such as on a timeout or refused connection, there is no
					// body to read, so the exception propagates after logging.
					message = $"{nameof(EfstaSkService)}.{nameof(GetResponse)}. {nameof(WebExceptionStatus)}: {ex.Status}.";
					if (logFullInfo)
					{
						Log.Error(message, ex);
					}
					else
					{
						Log.Error(message + " " + ex.GetType().FullName + ": " + ex.Message);
					}
					throw;
				}
			}
			catch (Exception ex)
			{
				// A rethrow from the WebException handler above is not caught by this sibling
				// clause, so each failure is logged only once.
				if (logFullInfo)
				{
					Log.Error("EfstaSkService.GetResponse.", ex);
				}
				else
				{
					Log.Error("EfstaSkService.GetResponse. " + ex.GetType().FullName + ": " + ex.Message);
				}
				throw;
			}
		}

		private static string GetResponse(HttpWebResponse response)
		{
			// Reads the whole body with StreamReader's default UTF-8 decoding.
			using (Stream responseStream = response.GetResponseStream())
			{
				using (StreamReader streamReader = new StreamReader(responseStream))
				{
					return streamReader.ReadToEnd();
				}
			}
		}
	}
}
