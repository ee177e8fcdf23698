/*
 * Forwards info, warning and error messages, with an optional exception, to the host's
 * PluginContext.Log.
 */
using System;

namespace Brarovo.Front.Api.EfstaSk
{
	public static class Log
	{
		public static void Info(string message)
		{
			PluginContext.Log.Info(message);
		}

		public static void Warn(string message)
		{
			PluginContext.Log.Warn(message);
		}

		public static void Error(string message)
		{
			PluginContext.Log.Error(message);
		}

		public static void Error(string message, Exception e)
		{
			PluginContext.Log.Error(message, e);
		}
	}
}
