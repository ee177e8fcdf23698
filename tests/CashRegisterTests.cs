using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.EfstaSk;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.Exceptions;
using Efr;
using Xunit;

namespace EfstaSk.Tests
{
    public class CashRegisterTests : TestHost
    {
        [Fact]
        public void DefaultSettingsPointAtTheEfrAndNameTheTaxRates()
        {
            var factory = new EfstaSkFactory();

            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;

            Assert.Equal(("localhost", 5618), (settings.GetHost(), settings.GetPort()));
            Assert.Equal(new[] { "A 20", "B 10" }, settings.FiscalRegisterTaxItems.Select(t => t.TaxId + " " + t.TaxPercent));
            Assert.Throws<ArgumentNullException>(() => factory.Create(Guid.NewGuid(), null));
        }

        [Fact]
        public void LifecycleAuditsStartAndStopAndSetupRestartsOnlyWithAutorun()
        {
            var register = new EfstaSkFactory().Create(CashRegister.Id, Settings(EfrService.Port));
            var mark = Mark;

            Assert.Equal((State.Stopped, "Stopped"), (register.GetDeviceInfo().State, register.GetDeviceInfo().Comment));
            register.Start();
            Assert.Equal((State.Running, "Running"), (register.GetDeviceInfo().State, register.GetDeviceInfo().Comment));
            using (var otherEfr = new EfrServer(FreePort(), TextWriter.Null))
            {
                otherEfr.Start();
                register.Setup(Settings(otherEfr.Port));
                // Setup to another port stops a running register and, without autorun, leaves it
                // stopped, with the new port already in ConfigService.Config.
                Assert.Equal((State.Stopped, otherEfr.Port), (register.GetDeviceInfo().State, ConfigService.Config.Port));
                register.Setup(Settings(EfrService.Port, autorun: true));
                Assert.Equal("EFSTA Fiscal Register Stopped", (string)otherEfr.Received().Single().Body["RootAuditC"]["Dsc"]);
            }
            Assert.Equal(State.Running, register.GetDeviceInfo().State);
            register.RemoveDevice();

            Assert.Equal(State.Stopped, register.GetDeviceInfo().State);
            // Only the audits that reached EfrService count here: 80 at Start, 40 when the first
            // Setup stopped the register, 80 when the autorun Setup restarted it and 40 on
            // RemoveDevice.
            Assert.Equal(new[] { 80, 40, 80, 40 }, AuditsSince(mark));
        }

        [Fact]
        public void OpeningAShiftSendsStartOfShift()
        {
            var register = Register();
            var mark = Mark;

            register.DoOpenSession(new OpenSessionTask(), Cashier, null);
            register.Stop();

            // Opening a shift sends a single transaction request, a non-fiscal document whose NF
            // is Start of Shift and whose operator name is the cashier's.
            var esr = Since(mark).Single(b => b["RootTransactionC"] != null)["RootTransactionC"]["ESR"];
            Assert.Equal(("Start of Shift", "Anna"), ((string)esr["NF"], (string)esr["OprN"]));
            Assert.Throws<DeviceException>(() => register.DoOpenSession(new OpenSessionTask(), Cashier, null));
        }

        [Fact]
        public void ASalePrintsTheEfrsReceiptAndARefundVoidsIt()
        {
            var register = Register();
            var before = register.GetCashRegisterData();
            // Beer 2 × 2.50 = 5.00 in group A and Soup 4.00 - 0.40 = 3.60 in group B, so the total
            // T sent is 8.60.
            var sale = Sale(Line(Beer, 2.50m, 2), Line(Soup, 4.00m, 1, discount: 0.40m));
            var mark = Mark;

            var result = register.DoCheque(sale, null, NewContext());

            var sent = EfrService.Received().Skip(mark).Single(r => r.Path == "/register").Body["RootTransactionC"]["ESR"];
            Assert.Equal("8.60", (string)sent["T"]);
            var receipt = PrintedCells();
            Assert.Same(BillPrinter, Host.Printed.Last().printer);
            // The discount cell is the discount over the line amount: 0.40 / 4.00 = 10.00%.
            Assert.Contains("|Beer|2.000 X|2.50|5.00|A|Soup|1.000 X|4.00|4.00|B| Discount||-10.00%|-0.40||", receipt);
            Assert.Contains("|CELKOM (€)|8.60|Total without tax (€)|7.44|Total discount (€)|0.40|Cash|8.60|", receipt);
            Assert.Contains("|A|20%|4.17|0.83|5.00||B|10%|3.27|0.33|3.60||", receipt);
            var saleLine = Journal.Last();
            Assert.Contains($" DN={result.DocumentNumber} FN=", saleLine);
            Assert.Equal((before.CashSum + 8.60m, before.TotalIncomeSum + 8.60m), (result.CashSum, result.TotalIncomeSum));
            // The stored payment transaction is what marks the order as registered; the refund
            // below removes it again.
            Assert.NotNull(EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(sale.OrderId));

            var viewManager = new ViewManager();
            // The reason prompt first gets a blank answer, which brings up the warning question.
            // True there leads back to the reason prompt, which then gets Spilled. A false answer
            // cancels the refund instead, as ARefundNeedsAReasonAndAStoredSale shows.
            viewManager.KeyboardAnswers.Enqueue(" ");
            viewManager.YesNoAnswers.Enqueue(true);
            viewManager.KeyboardAnswers.Enqueue("Spilled");
            var refund = register.DoCheque(Refund(sale), viewManager, NewContext());

            var voided = Since(mark, "/register/void").Single()["RootTransactionC"]["ESR"];
            Assert.Equal(("Spilled", true), ((string)voided["Rsn"], (bool)voided["Void"]));
            Assert.Contains($" FN={voided["RFN"]} ", saleLine);
            Assert.Null(EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(sale.OrderId));
            // The void takes the 8.60 back out of the income, and the printed totals are the
            // sale's negated.
            Assert.Equal(before.TotalIncomeSum, refund.TotalIncomeSum);
            Assert.Contains("|CELKOM (€)|-8.60|Total without tax (€)|-7.44|Total discount (€)|-0.40|Cash|-8.60|", PrintedCells());

            // The cheques below are checked as formatted text, so the thread's culture is set to
            // the terminal's first; it is not set back.
            CultureInfo.CurrentCulture = Host.TerminalSettings.Culture;
            var order = PluginContext.Operations.GetOrderById(sale.OrderId);
            var cheque = Factory.CreateOrderCheque(order, sale).SimpleReceipt;
            Assert.Equal(new[] { "A 5.00 0.83", "B 4.00 0.36", "B -0.40 -0.04" }, cheque.TaxArray.Select(t => $"{t.TaxGroup} {t.IncludingTaxAmount} {t.TaxAmount}"));
            // CreateRefundBill is given the key "fiscal", so the order's external data under that
            // key must hold a fiscal number first.
            Host.OrderExternalData[(sale.OrderId, "fiscal")] = "{\"FN\":\"X/1\"}";
            var refundBill = Factory.CreateRefundBill(order, "fiscal", sale).SimpleReceipt;
            // The refund bill negates each position's amount and quantity; the discount line
            // becomes +0.40 with an empty quantity.
            Assert.Equal(new[] { "-5.00 -2.000", "-4.00 -1.000", "0.40 " }, refundBill.Positions.Select(p => p.Amount + " " + p.Quantity));
            Assert.Equal(("8.60", "-8.60"), (cheque.Payments.Single().Amount, refundBill.Payments.Single().Amount));

            var increased = register.DoCheque(Sale(Line(Soup, 7.90m, 2, increase: 1.20m)), null, NewContext());

            var increase = Since(mark).Last()["RootTransactionC"]["ESR"]["PosA"].Last;
            // The increase is sent as its own PosA line after the Soup line; Prc is its share of
            // the line in percent, 1.20 / (7.90 × 2) = 1.20 / 15.80 = 7.59.
            Assert.Equal(("Increase", "1.20", "7.59"), ((string)increase["Dsc"], (string)increase["Amt"], (string)increase["Prc"]));
            Assert.Contains($" DN={increased.DocumentNumber} ", Journal.Last());
            Assert.Contains("|Total increase (€)|1.20|", PrintedCells());
        }
    
        [Fact]
        public void ASaleIsRefusedWhenTheDeviceOrShiftOrTaxOrEfrSaysNo()
        {
            var register = Register();
            var before = register.GetCashRegisterData();
            var unpaid = Sale(new[] { new PaymentItem { Type = Cash, Sum = 1.00m } }, Line(Beer, 2.50m));

            var refusal = Assert.Throws<DeviceException>(() => register.DoCheque(unpaid, null, NewContext()));
            Assert.EndsWith("-> NO: " + refusal.Message, Journal.Last());
            var listed = JsonHelper.DeserializeFromJson<Result>("{\"RC\":\"BAD\",\"ErrorCode\":[\"E1\",\"E2\"],\"UserMessage\":\"Bad\"}");
            // ErrorCodeStr joins the code list with ", ", and CheckError turns a BAD result into a
            // DeviceException carrying the UserMessage.
            Assert.Equal(("E1, E2", "Bad"), (listed.ErrorCodeStr, Assert.Throws<DeviceException>(() => EfstaSkService.CheckError(listed)).Message));
            Assert.Throws<InvalidOperationException>(() => register.DoCheque(Sale(Line(Tea, 1.20m)), null, NewContext()));
            // A shift opened 25 hours ago is refused with a message naming the 24-hour limit; so
            // are a sale with no cafe session at all and a sale on a stopped register.
            Session.OpenTime = DateTime.Now.AddHours(-25);
            Assert.Contains("24 hours", Assert.Throws<DeviceException>(() => register.DoCheque(Sale(Line(Beer, 2.50m)), null, NewContext())).Message);
            Host.CafeSessions.Clear();
            Assert.Throws<DeviceException>(() => register.DoCheque(Sale(Line(Beer, 2.50m)), null, NewContext()));
            Host.CafeSessions.Add(Session);
            Session.OpenTime = DateTime.Now;
            register.Stop();
            Assert.Throws<DeviceException>(() => register.DoCheque(Sale(Line(Beer, 2.50m)), null, NewContext()));

            // None of the refused sales leaves a stored transaction or changes the income total.
            Assert.Null(EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(unpaid.OrderId));
            Assert.Equal(before.TotalIncomeSum, register.GetCashRegisterData().TotalIncomeSum);
        }

        [Fact]
        public void ChangeIsTakenFromTheCashPaymentThatCanHoldIt()
        {
            var register = Register();
            // The deleted 3.00 cash payment is ignored. The total 2.50 + 20.90 = 23.40 against
            // 25.00 paid leaves 1.60 change, taken off the cash payment: 20.00 - 1.60 = 18.40,
            // while the 5.00 card payment stays whole.
            var payments = new[] { new PaymentItem { Type = Cash, Sum = 20.00m }, new PaymentItem { Type = Card, Sum = 5.00m },
                new PaymentItem { Type = Cash, Sum = 3.00m, Status = PaymentStatus.Deleted } };
            var mark = Mark;

            register.DoCheque(Sale(payments, Line(Beer, 2.50m), Line(Soup, 20.90m)), null, NewContext());

            var paid = Since(mark).Single(b => b["RootTransactionC"] != null)["RootTransactionC"]["ESR"]["PayA"];
            Assert.Equal(new[] { "Cash 18.40", "Card 5.00" }, paid.Select(p => p["Dsc"] + " " + p["Amt"]));
        }

        [Fact]
        public void ARepeatedSaleOrRetryIsNotRegisteredTwiceAndPrepaysAreSkipped()
        {
            var register = Register();
            var sale = Sale(Line(Beer, 2.50m));
            var context = NewContext();
            var first = register.DoCheque(sale, null, context);
            var mark = Mark;

            // Under a new context the first sale's document number comes back; under the same
            // context no document number and an unchanged income come back. A sale with prepayment
            // ids is skipped, and none of the three sends a request.
            var again = register.DoCheque(sale, null, NewContext());
            var retry = register.DoCheque(sale, null, context);
            var prepaid = Sale(Line(Beer, 2.50m));
            prepaid.PrepaymentIds.Add(Guid.NewGuid());
            var skipped = register.DoCheque(prepaid, null, NewContext());

            Assert.Empty(Since(mark));
            Assert.Equal(first.DocumentNumber, again.DocumentNumber);
            Assert.Equal((null, first.TotalIncomeSum, first.TotalIncomeSum), (retry.DocumentNumber, retry.TotalIncomeSum, skipped.TotalIncomeSum));
            var failed = Sale(Line(Beer, 2.50m));
            // A stored transaction whose result is RC NO doesn't count as registered, so the sale
            // is refused with DeviceException.
            EfstaSkPlugin.DataStorage.CreatePaymentTransaction(failed.OrderId, "{\"FN\":\"X/1\",\"DN\":\"7\",\"Result\":{\"RC\":\"NO\"}}");
            Assert.Throws<DeviceException>(() => register.DoCheque(failed, null, NewContext()));
        }

        [Fact]
        public void ARefundNeedsAReasonAndAStoredSale()
        {
            var register = Register();
            var sale = Sale(Line(Beer, 2.50m));
            var viewManager = new ViewManager();
            // An empty reason followed by false at the warning question cancels the refund.
            viewManager.KeyboardAnswers.Enqueue("");
            viewManager.YesNoAnswers.Enqueue(false);

            // Before the sale is stored, the refund fails without prompting: Shown at the end
            // holds only the two prompts of the later refund.
            Assert.Throws<DeviceException>(() => register.DoCheque(Refund(sale), viewManager, NewContext()));
            register.DoCheque(sale, null, NewContext());
            Assert.Equal("The refund of order #" + sale.OrderNumber + " was cancelled.",
                Assert.Throws<DeviceException>(() => register.DoCheque(Refund(sale), viewManager, NewContext())).Message);

            // A cancelled refund keeps the sale's stored transaction.
            Assert.NotNull(EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(sale.OrderId));
            Assert.Equal(new[] { string.Format(EfstaSkResources.InputPaymentReturnReasonTitleFormat, sale.OrderNumber),
                EfstaSkResources.WarningTitle + ": " + EfstaSkResources.InputPaymentReturnReasonCancellationConfirmation }, viewManager.Shown);
        }

        [Fact]
        public void PayInAndOutChangeTheCashButNotTheIncome()
        {
            var register = Register();
            var before = register.GetCashRegisterData();
            var mark = Mark;

            // Both go as NFS Pay documents, the pay-out with a negative amount; cash grows by 50 -
            // 20 = 30 while income stays the same.
            register.DoPayIn(new PayInTask { Sum = 50m }, Cashier, null);
            var after = register.DoPayOut(new PayOutTask { Sum = 20m }, Cashier, null);

            var amounts = Since(mark).Select(b => (string)b["RootTransactionC"]["ESR"]["NFS"] + " " + b["RootTransactionC"]["ESR"]["PayA"][0]["Amt"]);
            Assert.Equal(new[] { "Pay 50.00", "Pay -20.00" }, amounts);
            Assert.Equal((before.CashSum + 30m, before.TotalIncomeSum, Session.Number), (after.CashSum, after.TotalIncomeSum, after.SessionNumber));
        }

        [Fact]
        public void XReportPrintsTheHostsMarkupAndAFailedPrintIsAudited()
        {
            var register = Register();
            var mark = Mark;

            // Both X reports send an NFS X document; only the one whose print fails on the
            // unavailable report printer adds an audit, code 150.
            register.DoXReport(new XReportTask(), Cashier, null);
            Host.ReportPrinter.Available = false;
            register.DoXReport(new XReportTask(), Cashier, null);
            Host.ReportPrinter.Available = true;

            Assert.Equal("X_REPORT", Host.Printed.Last().document.Markup.Element("center").Value);
            Assert.Equal(new[] { "X", "X" }, Since(mark).Where(b => b["RootTransactionC"] != null).Select(b => (string)b["RootTransactionC"]["ESR"]["NFS"]));
            Assert.Equal(new[] { 150 }, AuditsSince(mark));
        }

        [Fact]
        public void ZReportClosesTheShiftWithAnAudit()
        {
            var register = Register();
            var mark = Mark;

            // Z runs with the session given, with null and with no cafe session at all; each run
            // sends an NFS Z document and a 170 audit.
            register.DoZReport(Session, new ZReportTask(), Cashier, null);
            var result = register.DoZReport(null, new ZReportTask(), Cashier, null);
            var audit = LastAudit;
            Host.CafeSessions.Clear();
            try { register.DoZReport(null, new ZReportTask(), Cashier, null); }
            finally { Host.CafeSessions.Add(Session); }

            Assert.Equal("Z_REPORT", Host.Printed.Last().document.Markup.Element("center").Value);
            Assert.Equal(new[] { 170, 170, 170 }, AuditsSince(mark));
            Assert.Equal($"Cash shift closure #1 opened at {Session.OpenTime:dd-MM-yyyy HH:mm:ss}", (string)audit["Dsc"]);
            Assert.Equal(3, Journal.Count(l => l.Contains("NFS=Z -> OK")));
            // With a null session the result still reports the host's open session number.
            Assert.Equal(Session.Number, result.SessionNumber);
        }

        [Fact]
        public void RegisterDataComesFromTheStoreAndWithoutASessionFromTheLastState()
        {
            var register = Register();
            var data = register.GetCashRegisterData();

            Host.CafeSessions.Clear();
            // With no cafe session the same stored figures come back, but without a session
            // number.
            var closed = register.GetCashRegisterData();
            Host.CafeSessions.Add(Session);

            var stored = EfstaSkPlugin.DataStorage.GetCacheLastRegisterState();
            Assert.Equal((stored.Cache, stored.TotalIncome, Session.Number), (data.CashSum, data.TotalIncomeSum, data.SessionNumber));
            Assert.Equal((stored.Cache, stored.TotalIncome, null), (closed.CashSum, closed.TotalIncomeSum, closed.SessionNumber));
        }

        [Fact]
        public void DriverFactsAreAsCodedAndUnsupportedCallsThrow()
        {
            var register = Register();

            var parameters = register.GetCashRegisterDriverParameters();
            register.OpenDrawer(Cashier, null);

            // The driver reports barcode printing but not text printing, a 48-character font width
            // and cash zeroed at close. OpenDrawer returns without error, while the calls below
            // throw NotSupportedException.
            Assert.Equal((true, false, 48, true), (parameters.CanPrintBarcode, parameters.CanPrintText, parameters.Font0Width, parameters.ZeroCashOnClose));
            Assert.Empty(register.GetQueryInfo().SupportedCommands);
            Assert.NotNull(register.GetCashRegisterStatus(new GetCashRegisterStatusTask()));
            Assert.Throws<NotSupportedException>(() => register.IsDrawerOpened());
            Assert.Throws<NotSupportedException>(() => register.PrintText(new PrintTextTask(), Cashier));
            Assert.Throws<NotSupportedException>(() => register.DoBillCheque(new BillTask(), null));
            Assert.Throws<NotSupportedException>(() => register.CustomerDisplayIdle(TimeSpan.Zero));
        }

        [Fact]
        public void ThePluginUserSignsInWithThePluginsPin()
        {
            Assert.Same(PluginUser, EfstaSkCashRegister.GetCredentials(PluginContext.Operations).User);
            var siteUser = new User { Name = "Site", Code = "98", Pin = "24680" };
            Host.Users.Add(siteUser);
            // Setting PluginPin to another user's pin signs that user in instead; Reload in
            // finally drops the changed pin even when the assertion fails.
            EfstaSkCfg.Default["PluginPin"] = siteUser.Pin;
            try { Assert.Same(siteUser, EfstaSkCashRegister.GetCredentials(PluginContext.Operations).User); }
            finally { EfstaSkCfg.Default.Reload(); }
        }
    }
}
