/*
 * Holds a compact record of a completed fiscal transaction, serialized to JSON with short property
 * names. The constructor takes the date, location and terminal from the request and the number,
 * fiscal data and result from its completion.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;

namespace Brarovo.Front.Api.EfstaSk.LocalStorage
{
    internal sealed class TransactionInfo
    {
        /// <summary>
        /// DefaultValueHandling.Ignore drops null values from the JSON, keeping stored records
        /// short.
        /// </summary>
        [JsonProperty("D", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DateTime { get; set; }

        [JsonProperty("TL", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionLocation { get; set; }

        [JsonProperty("TT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionTerminal { get; set; }

        [JsonProperty("TN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TransactionNumber { get; set; }

        [JsonProperty("FN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FiscalNumber { get; set; }

        [JsonProperty("DT", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocumentType { get; set; }

        [JsonProperty("DN", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocumentNumber { get; set; }

        /// <summary>
        /// Result has no such option, so it is written even when null.
        /// </summary>
        [JsonProperty("Result")]
        public Result Result { get; set; }

        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create the object.
        /// </summary>
        public TransactionInfo()
        {
        }

        public TransactionInfo(Transaction tra, RootTransactionCompletion trac)
        {
            DateTime = tra.SimpleReceipt.DateTime;
            TransactionLocation = tra.SimpleReceipt.TransactionLocation;
            TransactionTerminal = tra.SimpleReceipt.TransactionTerminal;
            TransactionNumber = trac.TraC.SimpleReceipt.TransactionNumber;
            FiscalNumber = trac.TraC.FiscalData.FiscalNumber;
            // DocumentType is not set by this constructor, so it stays null and is left out of the
            // JSON.
            DocumentNumber = trac.TraC.FiscalData.DocumentNumber.ToString();
            Result = trac.TraC.Result;
        }
    }
}
