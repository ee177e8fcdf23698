// Stand-in for the EFR fiscal service (EFSTA, Slovakia): /register and /register/void (audits, receipts, voids, Z closure).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Efr
{
    public sealed partial class EfrServer
    {
        /// <summary>The EFR's own VAT table: tax group -> rate in percent.</summary>
        private static readonly SortedDictionary<string, decimal> Rates = new SortedDictionary<string, decimal> { ["A"] = 20m, ["B"] = 10m };

        private enum FnState { Open, Voided, VoidDocument }

        private readonly Dictionary<string, FnState> issued = new Dictionary<string, FnState>();
        private readonly SortedDictionary<string, decimal> periodGross = new SortedDictionary<string, decimal>();
        private readonly SortedDictionary<string, decimal> periodTax = new SortedDictionary<string, decimal>();
        private int sq, tn, dn, fnCounter, period = 1;
        private decimal periodTotal, cash;
        private string lastClosure;

        private sealed class Refusal : Exception
        {
            public Refusal(string rc, string message) : base(message) => Rc = rc;
            public string Rc { get; }
        }

        private sealed class Receipt
        {
            public decimal Total;
            public readonly SortedDictionary<string, decimal> Gross = new SortedDictionary<string, decimal>();
            public readonly SortedDictionary<string, decimal> Tax = new SortedDictionary<string, decimal>();
        }

        private (JObject, string) Register(JObject body, string error, bool voidPath)
        {
            int seq = ++sq;
            var esr = (body?["RootTransactionC"] as JObject)?["ESR"] as JObject;
            if (error == null && !voidPath && body["RootAuditC"] is JObject audit)
            {
                var auditC = new JObject { ["SQ"] = seq, ["Result"] = Result("OK") };
                return (new JObject { ["AuditC"] = auditC }, $"audit {Str(audit, "Code")} \"{Str(audit, "Dsc")}\" -> OK SQ={seq}");
            }
            if (error != null || esr == null)
            {
                // The caller's answer type is unknown, so the refusal is given under both roots.
                string message = error ?? (voidPath ? "RootTransactionC.ESR is missing" : "Body must hold RootAuditC or RootTransactionC.ESR");
                var both = new JObject { ["AuditC"] = Completion(seq, Result("BAD", message)), ["TraC"] = Completion(seq, Result("BAD", message)) };
                return (both, "-> BAD: " + message);
            }

            string nf = Str(esr, "NF"), nfs = Str(esr, "NFS");
            bool nonFiscal = !string.IsNullOrEmpty(nf) || !string.IsNullOrEmpty(nfs);
            string what = voidPath ? $"void RFN={Str(esr, "RFN")}"
                : nonFiscal ? (string.IsNullOrEmpty(nfs) ? $"transaction NF=\"{nf}\"" : "transaction NFS=" + nfs)
                : "transaction fiscal";
            try
            {
                var traC = nonFiscal ? NonFiscal(seq, esr, nfs, voidPath, out string done) : Fiscal(seq, esr, voidPath, out done);
                return (new JObject { ["TraC"] = traC }, $"{what} -> OK {done}");
            }
            catch (Refusal r)
            {
                return (new JObject { ["TraC"] = Completion(seq, Result(r.Rc, r.Message)) }, $"{what} -> {r.Rc}: {r.Message}");
            }
        }

        private JObject NonFiscal(int seq, JObject esr, string nfs, bool voidPath, out string done)
        {
            if (voidPath) throw new Refusal("BAD", "Only a fiscal receipt can be voided, not an NF/NFS document");
            decimal pay = 0;
            if (nfs == "Pay")
            {
                var payments = esr["PayA"] as JArray;
                if (payments == null || payments.Count == 0) throw new Refusal("BAD", "A Pay document needs a PayA amount");
                pay = payments.Sum(p => Amount(p, "Amt", "payment"));
            }

            int t = ++tn, d = ++dn;
            var traC = Completion(seq, Result("OK"));
            traC["ESR"] = new JObject { ["TN"] = t.ToString(CultureInfo.InvariantCulture) };
            traC["Fis"] = new JObject { ["D"] = DocDate(esr), ["DN"] = d };
            done = $"SQ={seq} TN={t} DN={d}";
            if (nfs == "Pay")
            {
                cash += pay;
                done += $" cash={Money(cash)}";
            }
            if (nfs == "Z")
            {
                done += $" Per={period} T={Money(periodTotal)}";
                traC["Z"] = CloseZ(seq);
            }
            return traC;
        }

        private JObject Fiscal(int seq, JObject esr, bool voidPath, out string done)
        {
            string rfn = Str(esr, "RFN");
            if (voidPath)
            {
                if (string.IsNullOrEmpty(rfn)) throw new Refusal("BAD", "RFN (fiscal number of the voided receipt) is missing");
                if (!issued.TryGetValue(rfn, out var state)) throw new Refusal("NO", $"Fiscal number {rfn} was never issued by this EFR");
                if (state == FnState.Voided) throw new Refusal("NO", $"Fiscal number {rfn} was already voided");
                if (state == FnState.VoidDocument) throw new Refusal("NO", $"Fiscal number {rfn} is itself a void and can't be voided");
            }
            var receipt = Compute(esr);

            decimal sign = voidPath ? -1m : 1m;
            int t = ++tn, d = ++dn;
            string tl = Str(esr, "TL") ?? "-", tt = Str(esr, "TT") ?? "-";
            string fn = $"{tl}/{tt}/{++fnCounter:D6}";
            issued[fn] = voidPath ? FnState.VoidDocument : FnState.Open;
            if (voidPath) issued[rfn] = FnState.Voided;

            var taxA = new JArray();
            foreach (var group in receipt.Gross.Keys)
            {
                decimal gross = sign * receipt.Gross[group], tax = sign * receipt.Tax[group];
                taxA.Add(new JObject
                {
                    ["_"] = "Tax", ["TaxG"] = group, ["Prc"] = Rates[group].ToString(CultureInfo.InvariantCulture),
                    ["Net"] = Money(gross - tax), ["TAmt"] = Money(tax), ["Amt"] = Money(gross),
                });
                periodGross[group] = periodGross.TryGetValue(group, out var g) ? g + gross : gross;
                periodTax[group] = periodTax.TryGetValue(group, out var x) ? x + tax : tax;
            }
            decimal total = sign * receipt.Total;
            periodTotal += total;

            string date = DocDate(esr);
            string payload = $"{tl};{tt};{fn};{date};{Money(total)}";
            var traC = Completion(seq, Result("OK"));
            traC["ESR"] = new JObject { ["TN"] = t.ToString(CultureInfo.InvariantCulture), ["T"] = Money(total), ["TaxA"] = taxA };
            traC["Fis"] = new JObject
            {
                ["D"] = date, ["DN"] = d, ["FN"] = fn, ["OKP"] = Okp(payload), ["Payload"] = payload,
                ["Signature"] = Convert.ToBase64String(Hash(SHA256.Create(), "EFR stand-in|" + payload)),
            };
            done = $"SQ={seq} TN={t} DN={d} FN={fn} T={Money(total)}";
            return traC;
        }

        /// <summary>Total and per-group gross/tax from the PosA lines, using the EFR's own rate table; refuses inconsistent receipts.</summary>
        private static Receipt Compute(JObject esr)
        {
            var lines = esr["PosA"] as JArray;
            if (lines == null || lines.Count == 0) throw new Refusal("BAD", "A fiscal receipt needs PosA lines");
            var receipt = new Receipt();
            var groupOfPosition = new Dictionary<string, string>();
            foreach (var line in lines.OfType<JObject>())
            {
                string type = Str(line, "_"), pn = Str(line, "PN") ?? "", group;
                if (type == "Pos")
                {
                    group = Str(line, "TaxG");
                    if (group == null || !Rates.ContainsKey(group)) throw new Refusal("BAD", $"Position {pn}: unknown tax group '{group}'");
                    groupOfPosition[pn] = group;
                }
                else if (type == "Mod")
                {
                    if (!groupOfPosition.TryGetValue(pn, out group)) throw new Refusal("BAD", $"Modifier line {pn} has no preceding Pos line with the same PN");
                }
                else continue;
                decimal amount = Amount(line, "Amt", $"{type} line {pn}");
                receipt.Gross[group] = receipt.Gross.TryGetValue(group, out var sum) ? sum + amount : amount;
                receipt.Total += amount;
            }

            if (Str(esr, "T") != null && Amount(esr, "T", "total T") != receipt.Total)
                throw new Refusal("BAD", $"The total T={Str(esr, "T")} differs from the computed total {Money(receipt.Total)}");
            decimal paid = (esr["PayA"] as JArray ?? new JArray()).Sum(p => Amount(p, "Amt", "payment"));
            if (paid != receipt.Total)
                throw new Refusal("NO", $"The payments ({Money(paid)}) don't match the total ({Money(receipt.Total)})");

            foreach (var group in receipt.Gross.Keys)
            {
                decimal rate = Rates[group];
                receipt.Tax[group] = Math.Round(receipt.Gross[group] * rate / (100m + rate), 2, MidpointRounding.AwayFromZero);
            }
            return receipt;
        }

        /// <summary>Answers the closure of the open period and starts a new one with zero totals.</summary>
        private JObject CloseZ(int seq)
        {
            var zTaxA = new JArray(periodGross.Keys.Select(g => new JObject { ["Pri"] = Money(periodGross[g]), ["Amt"] = Money(periodTax[g]) }));
            var z = new JObject
            {
                ["Per"] = period.ToString(CultureInfo.InvariantCulture), ["ZI"] = period.ToString(CultureInfo.InvariantCulture),
                ["T"] = Money(periodTotal), ["LastD"] = lastClosure, ["LastSQ"] = seq, ["ZTaxA"] = zTaxA,
            };
            lastClosure = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            period++;
            periodTotal = 0;
            cash = 0;
            periodGross.Clear();
            periodTax.Clear();
            return z;
        }

        private static JObject Completion(int seq, JObject result) => new JObject { ["SQ"] = seq, ["Result"] = result };

        private static decimal Amount(JToken parent, string name, string what)
        {
            string text = Str(parent, name);
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                throw new Refusal("BAD", $"Invalid or missing amount {name}='{text}' in {what}");
            return value;
        }

        private static string Money(decimal value) => (value == 0m ? 0m : value).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>The document's D as an ISO date-time, or now when it is missing or unreadable.</summary>
        private static string DocDate(JObject esr)
        {
            bool ok = DateTime.TryParse(Str(esr, "D"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
            return (ok ? date : DateTime.Now).ToString("s", CultureInfo.InvariantCulture);
        }

        /// <summary>Verification code: SHA-1 of the payload as five dash-separated groups of eight hex digits.</summary>
        private static string Okp(string payload)
        {
            string hex = string.Concat(Hash(SHA1.Create(), payload).Select(b => b.ToString("X2")));
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 8, 8)));
        }

        private static byte[] Hash(HashAlgorithm algorithm, string text)
        {
            using (algorithm) return algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
        }
    }
}
