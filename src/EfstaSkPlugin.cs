/*
 * Entry point of the plugin. The constructor sets the host culture and a shared synchronization
 * context, then registers the cash register factory. It also connects restaurant, terminal, user
 * and order change streams to the audit and configuration calls of EfstaSkService. Each disposable
 * it opens is pushed onto one stack, and Dispose pops them in reverse order before sending a stop
 * audit. If factory registration fails with a license or registration error, the plugin asks the
 * host to shut down and returns before the remaining setup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.Remoting;
using System.Threading;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.EfstaSk.Ui;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaSk
{
	[PluginLicenseModuleId(21059301)]
	public sealed class EfstaSkPlugin : IFrontPlugin, IDisposable
	{
		public EfstaSkPlugin()
		{
			SynchronizationContext.SetSynchronizationContext(MainSynchronizationContext);
			var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
			Thread.CurrentThread.CurrentUICulture = hostTerminalSettings.Culture;
			Thread.CurrentThread.CurrentCulture = hostTerminalSettings.Culture;
			CultureInfo.DefaultThreadCurrentUICulture = hostTerminalSettings.Culture;
			CultureInfo.DefaultThreadCurrentCulture = hostTerminalSettings.Culture;
			// The cache must exist before any audit or configuration call, because RegisterAudit
			// and Configure in EfstaSkService both dereference CacheService.
			subscriptions.Push(CacheService = new CacheService());
			ConfigService.CheckVersions();
			var efstaSkFactory = new EfstaSkFactory();
			try
			{
				subscriptions.Push(PluginContext.Operations.RegisterCashRegisterFactory(efstaSkFactory));
			}
			catch (LicenseRestrictionException e)
			{
				Log.Warn(e.Message);
				// After this early return only the cache service is on the stack, so a later
				// Dispose releases just that.
				PluginContext.Shutdown(null);
				return;
			}
			catch (PaymentSystemRegistrationException e)
			{
				Log.Warn("EfstaSkFactory wasn't registered. Reason: " + e.Message);
				PluginContext.Shutdown(null);
				return;
			}
			Log.Info("EfstaSkFactory was successfully registered on server.");
			subscriptions.Push(RestaurantHelpers.SubscribeRestaurantChanges());
			subscriptions.Push(RestaurantHelpers.SubscribeTerminalChanges());
			subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(EfstaSkResources.AboutMenuButtonText, ((IViewManager, IReceiptPrinter) x) =>
			{
				AboutViewer.Show(x.Item1);
			}));
			// Scan pairs each new user with the previous one, giving for example (null, A) and
			// then (A, B). A switch from A to B therefore sends a logout audit for A and then a
			// logon audit for B.
			subscriptions.Push(PluginContext.Notifications.CurrentUserChanged.Scan(default((IUser, IUser)), ((IUser, IUser) x, IUser currentUser) => (x.Item2, currentUser)).Subscribe(((IUser, IUser) x) =>
			{
				if (x.Item1 != null)
				{
					EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.UserLogout, x.Item1, x.Item1.Name);
				}
				if (x.Item2 != null)
				{
					EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.UserLogon, x.Item2, x.Item2.Name);
				}
			}));
			// Only the main terminal subscribes as the synchronization server; every other
			// terminal subscribes as a client.
			subscriptions.Push(hostTerminalSettings.IsMainTerminal ? SynchronizationService.SubscribeAsServer() : SynchronizationService.SubscribeAsClient());
			// A change to either restaurant or terminal properties resends the configuration and
			// then records an audit of the change.
			subscriptions.Push(RestaurantHelpers.RestaurantPropertiesChanged.Select(_ => Unit.Default)
				.Merge(RestaurantHelpers.TerminalPropertiesChanged.Select(_ => Unit.Default))
				.Subscribe((Unit _) =>
			{
				EfstaSkService.Configure();
				EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.RestaurantPropertiesChanged);
			}));
			subscriptions.Push(OrderHelpers.SubscribeOnOrderChanges());
			EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.PluginStarted);
			EfstaSkService.Configure();
		}

		public void Dispose()
		{
			// Popping from the stack disposes in reverse order of creation. A RemotingException
			// from one disposal is swallowed so the rest still run.
			while (subscriptions.Any())
			{
				IDisposable disposable = subscriptions.Pop();
				try
				{
					disposable.Dispose();
				}
				catch (RemotingException)
				{
				}
			}
			EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.PluginStopped);
		}

		internal const int ModuleId = 21059301;

		internal static readonly Storage DataStorage = new Storage();

		/// <summary>
		/// Assigned in the constructor and null before it runs.
		/// </summary>
		internal static CacheService CacheService;

		internal static readonly SynchronizationContext MainSynchronizationContext = new SynchronizationContext();

		private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
	}
}
