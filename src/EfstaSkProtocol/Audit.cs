/*
 * Describes the JSON messages for sending one audit record and reading its reply, plus a fixed
 * catalogue of the audit events that can be recorded. Each AuditEvent carries a code, a title and
 * a description template, which line up with the Audit request's Code, Title, Dsc and DateTime
 * properties. The reply arrives as RootAuditCompletion, whose single AuditC property holds the
 * sequence number, the result and the fiscal data. The event catalogue is static and read-only,
 * and only the time stamp changes between reads.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk.EfstaSkProtocol
{
    /// <summary>
    /// Request body for one audit record; it inherits whatever RequestBase adds to every request.
    /// Dsc holds the event description after its placeholders have been filled.
    /// </summary>
    internal sealed class Audit : RequestBase
    {
        public int Code { get; set; }

        public string Title { get; set; }

        public string Dsc { get; set; }

        /// <summary>
        /// Serialized under the short key "D" instead of the property name, which would otherwise
        /// clash in meaning with System.DateTime.
        /// </summary>
        [JsonProperty("D")]
        public string DateTime { get; set; }
    }

    /// <summary>
    /// Outer envelope of the audit reply: [JsonProperty] with no name keeps the key "AuditC", so
    /// the reply must nest the completion under that exact key.
    /// </summary>
    public sealed class RootAuditCompletion
    {
        [JsonProperty]
        public AuditCompletion AuditC { get; set; }
    }

    public sealed class AuditCompletion
    {
        /// <summary>
        /// Sequence number the reply assigns to the stored audit, read from key "SQ".
        /// </summary>
        [JsonProperty("SQ")]
        public int SequenceNumber { get; set; }

        [JsonProperty]
        public Result Result { get; set; }

        // this field is missing in documentation and actual API, 
        // but present in example response.
        [JsonProperty("Fis")]
        public FiscalData FiscalData { get; set; }
    }

    /// <summary>
    /// Immutable catalogue entry; because the constructor is private, the static fields below are
    /// the only instances that can exist.
    /// </summary>
    internal sealed class AuditEvent
    {
        public int Code { get; }

        public string Title { get; }

        public string Description { get; }

        /// <summary>
        /// The time of the moment the audit is made from this event.
        /// </summary>
        public string DateTime => System.DateTime.Now.ToSortableString();

        /// <summary>
        /// Title and description are required and throw ArgumentNullException when null; the code
        /// is stored without any range check.
        /// </summary>
        private AuditEvent(int code, string title, string description)
        {
            Code = code;
            Title = title ?? throw new ArgumentNullException(nameof(title));
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        /// <summary>
        /// Codes are not unique across entries: PluginStarted, CashRegisterStarted and UserLogon
        /// all use 80 with the same title, so only Description tells them apart, and the same holds
        /// for the code 40, 250 and 255 pairs.
        /// </summary>
        public static readonly AuditEvent PluginStarted =
            new AuditEvent(code: 80, title: "Starting up the terminal, connecting, logging in", description: "EFSTA Plugin Started");

        public static readonly AuditEvent PluginStopped =
            new AuditEvent(code: 40, title: "Stopping the terminal, disconnecting, logging off", description: "EFSTA Plugin Stopped");

        public static readonly AuditEvent CashRegisterStarted =
            new AuditEvent(code: 80, title: "Starting up the terminal, connecting, logging in", description: "EFSTA Fiscal Register Started");

        public static readonly AuditEvent CashRegisterStopped =
            new AuditEvent(code: 40, title: "Stopping the terminal, disconnecting, logging off", description: "EFSTA Fiscal Register Stopped");

        /// <summary>
        /// The {0} in this description is a composite-format placeholder that this type never
        /// fills; whoever builds the Audit must format it, for example with the user name.
        /// </summary>
        public static readonly AuditEvent UserLogon =
            new AuditEvent(code: 80, title: "Starting up the terminal, connecting, logging in", description: "User {0} Logged In");

        public static readonly AuditEvent UserLogout =
            new AuditEvent(code: 40, title: "Stopping the terminal, disconnecting, logging off", description: "User {0} Logged Out");

        public static readonly AuditEvent PrinterUnavailable =
            new AuditEvent(code: 150, title: "Printer unavailable", description: "Printer is unavailable");

        public static readonly AuditEvent BillChequeDuplicate =
            new AuditEvent(code: 155, title: "Duplicate of a note (bill)", description: "Bill duplicate #{0} printed for order #{1}");

        /// <summary>
        /// Takes two arguments, the order number for {0} and the creation time for {1}; a template
        /// given too few arguments makes string.Format throw.
        /// </summary>
        public static readonly AuditEvent BillChequeCanceled =
            new AuditEvent(code: 324, title: "Abandonment of a validated note (bill)", description: "Guest bill cancellation on order #{0} created on {1}");

        public static readonly AuditEvent OrderDeleted =
            new AuditEvent(code: 320, title: "Abandonment of a commercial sale (transaction) not yet recorded", description: "Order #{0} created on {1} deleted");

        public static readonly AuditEvent OrderItemDeleted =
            new AuditEvent(code: 323, title: "Cancellation of an article line", description: "Item {0} {1} deleted from the order #{2}");

        public static readonly AuditEvent CafeSessionClosed =
            new AuditEvent(code: 170, title: "Treatment of cash register closure and balance", description: "Cash shift closure #{0} opened at {1}");

        /// <summary>
        /// Shares the code and title with PluginMajorVersionChanged, and both templates expect the
        /// new version string as {0}.
        /// </summary>
        public static readonly AuditEvent AppMajorVersionChanged =
            new AuditEvent(code: 250, title: "Installation of a new major version of the software", description: "New app version installed {0}");

        public static readonly AuditEvent AppMinorVersionChanged =
            new AuditEvent(code: 255, title: "Installation of a new minor version of the software", description: "New app version installed {0}");

        public static readonly AuditEvent PluginMajorVersionChanged =
            new AuditEvent(code: 250, title: "Installation of a new major version of the software", description: "New plugin version installed {0}");

        public static readonly AuditEvent PluginMinorVersionChanged =
            new AuditEvent(code: 255, title: "Installation of a new minor version of the software", description: "New plugin version installed {0}");

        public static readonly AuditEvent RestaurantPropertiesChanged =
            new AuditEvent(code: 410, title: "Change of data regarding the identification of the taxable company or agent", description: "Store properties changed");

        public static readonly AuditEvent ConnectionLost =
            new AuditEvent(code: 70, title: "Start of degraded mode (offline, ...)", description: "Connection to EFR service lost");

        public static readonly AuditEvent ConnectionRestored =
            new AuditEvent(code: 120, title: "End of degraded mode", description: "Connection to EFR service restored");

        public static readonly AuditEvent SyncStarted =
            new AuditEvent(code: 123, title: "Forced data forwarding to the central system", description: "Start sending data queue to EFR after reconnection");

        public static readonly AuditEvent SyncEnded =
            new AuditEvent(code: 125, title: "Centralization of data after the end of the downgraded mode", description: "All data synced with EFR after reconnection");
    }
}
