/*
 * Holds cached snapshots of the current restaurant and terminal in BehaviorSubjects, seeded from
 * PluginContext.Operations when the type initializes. SubscribeRestaurantChanges and
 * SubscribeTerminalChanges must be called, and their handles kept, for later host notifications to
 * update the cache. They push only when a tracked field differs. The *PropertiesChanged streams
 * skip the cached value, so their subscribers see only those later pushes. TransactionLocation and
 * TransactionTerminal derive identifiers by removing separator characters.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Protobase;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.EfstaSk.Resources;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    internal static class RestaurantHelpers
    {
        private static readonly char[] Separators = Constants.Separators.ToCharArray();

        public static ITerminalsGroup CurrentGroup => CurrentGroupInternal.Value;

        public static IRestaurant CurrentRestaurant => CurrentRestaurantInternal.Value;

        /// <summary>
        /// Resolved once, on the first read of CurrentGroup, and never refreshed; it is null when
        /// there is no current terminal or that terminal has no group.
        /// </summary>
        private static readonly Lazy<ITerminalsGroup> CurrentGroupInternal = new Lazy<ITerminalsGroup>(() => PluginContext.Operations.CurrentTerminal?.TerminalGroup?.Into());
        /// <summary>
        /// A BehaviorSubject replays its current value to each new subscriber, so Skip(1) drops
        /// that replay and only later pushes reach the subscriber.
        /// </summary>
        public static IObservable<IRestaurant> RestaurantPropertiesChanged => CurrentRestaurantInternal.Skip(1);

        private static readonly BehaviorSubject<IRestaurant> CurrentRestaurantInternal = 
            new BehaviorSubject<IRestaurant>(PluginContext.Operations.GetRestaurantInformation());

        /// <summary>
        /// StartWith seeds DistinctUntilChanged with the cached restaurant, so an incoming
        /// notification whose legal fields all match it is suppressed; changes to untracked fields
        /// never update the cache.
        /// </summary>
        public static IDisposable SubscribeRestaurantChanges() =>
            PluginContext.Notifications.RestaurantChanged
                .StartWith(CurrentRestaurantInternal.Value)
                .DistinctUntilChanged(r => (
                    r.LegalName, r.LegalAddress, r.TaxId, r.AccountingReasonCode, r.DepartmentCode, r.RegistrationNumber,
                    r.LegalAddressDetailed?.Country, (r.LegalAddressDetailed?.City, r.LegalAddressDetailed?.ZipCode)
                ))
                .Skip(1) // The first one is initial state, and it's already known.
                .Subscribe(CurrentRestaurantInternal);
        
        public static string GetCurrencySymbol()
        {
            return CurrentRestaurant.Currency.FormatInfo.CurrencySymbol;
        }

        public static string GetCompanyName()
        {
            return CurrentRestaurant.LegalName;
        }

        /// <summary>
        /// Splits on every separator character, drops the empty pieces and joins the rest, so "A-B"
        /// with '-' as a separator gives "AB"; a null DepartmentCode throws.
        /// </summary>
        public static string TransactionLocation => string.Join(string.Empty, CurrentRestaurant.DepartmentCode.Split(Separators, StringSplitOptions.RemoveEmptyEntries));

        public static ITerminal CurrentTerminal => CurrentTerminalInternal.Value;

        public static IObservable<ITerminal> TerminalPropertiesChanged => CurrentTerminalInternal.Skip(1);

        private static readonly BehaviorSubject<ITerminal> CurrentTerminalInternal =
            new BehaviorSubject<ITerminal>(PluginContext.Operations.CurrentTerminal);

        /// <summary>
        /// Only events whose entity equals the cached terminal pass, and only a changed Name is
        /// pushed into the cache.
        /// </summary>
        public static IDisposable SubscribeTerminalChanges() =>
            PluginContext.Notifications.TerminalChanged.Select(args => args.Entity).Where(t => t.Equals(CurrentTerminal))
                .StartWith(CurrentTerminalInternal.Value)
                .DistinctUntilChanged(t => t.Name)
                .Skip(1) // The first one is initial state, and it's already known.
                .Subscribe(CurrentTerminalInternal);

        public static string TransactionTerminal => string.Join(string.Empty, CurrentTerminal.Name.Split(Separators, StringSplitOptions.RemoveEmptyEntries));
    }
}
