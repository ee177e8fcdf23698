/*
 * Runs fiscal operations for a cash register device by building protocol transactions through
 * EfstaSkProtocol.Factory and sending them to EfstaSkService. Start, Stop and Setup move the state
 * field, and CheckState makes cheques, sessions and reports refuse to run unless it is Running. A
 * cheque first checks whether an earlier attempt with the same operation context already changed
 * the stored income. A sale stores its transaction per order, and a refund needs that stored
 * transaction and removes it. Every successful operation updates the per-session cash and income
 * totals in local storage, and CashRegisterResult values are built from those totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Enums;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Brarovo.Front.Api.EfstaSk.Models;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaSk
{
    public sealed class EfstaSkCashRegister : ICashRegister
    {
        /// <summary>
        /// Replaced by Setup. Its DeviceId is used to find the cafe session, so that id must have a
        /// value.
        /// </summary>
        private CashRegisterSettings settings;
        private readonly IDisposable resources;
        /// <summary>
        /// The plug-in user signs in with this pin through GetCredentials; it is read from the
        /// plug-in's settings.
        /// </summary>
        public static string PluginPin => EfstaSkCfg.Default.PluginPin; // Пин для пользователя плагина из настроек.
        /// <summary>
        /// A cheque is refused once the cafe session has been open longer than this.
        /// </summary>
        private static readonly TimeSpan MaxCafeSessionDuration = TimeSpan.FromDays(1);

        /// <summary>
        /// Steps run in this order: state and session-age checks, the retry check, skipping
        /// prepayments, registering a sale or a void, updating totals and storage, then printing.
        /// If CheckError throws, neither the totals nor the stored transactions change. Storage is
        /// updated before printing, so a printer that cannot be used still leaves the cheque
        /// recorded.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context)
        {
            LogMethodInfo();
            PluginContext.Log.Info("Params:\n ChequeTask: " + Newtonsoft.Json.JsonConvert.SerializeObject(chequeTask, Newtonsoft.Json.Formatting.Indented));
            CheckState();
            CheckDayShiftTimeout();

            // If an earlier attempt of this operation already moved the stored total income,
            // current data is returned and nothing is registered again.
            if (IsChequeOperationSuccessful(chequeTask, context))
                return GetCashRegisterData();

            // A cheque that has prepayment ids is only logged. No transaction is registered and
            // totals are not touched.
            if (chequeTask.PrepaymentIds.Count > 0)
            {
                Log.Info($"Skip prepays ({string.Join(", ", chequeTask.PrepaymentIds)}) for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                return GetCashRegisterData();
            }

            var cashier = PluginContext.Operations.GetUserById(chequeTask.CashierId);
            var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
            PluginContext.Log.Info("Params:\n IOrder: " + Newtonsoft.Json.JsonConvert.SerializeObject(order, Newtonsoft.Json.Formatting.Indented));
            EfstaSkProtocol.Transaction efrTransaction;
            RootTransactionCompletion efrTransactionResult;
            if (!chequeTask.IsRefund)
            {
                Log.Info($"Start of payment for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                // Если ранее заказ был промоден - выдать ошибку
                var storedTransaction = EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(chequeTask.OrderId);
                // A second sale for an order that already has a stored transaction is not
                // registered again. If the stored result is missing or OK, its fiscal number is
                // non-empty and its document number parses as an int, that number is returned as
                // both document and sale number. For example, "17" returns 17 and 17. Any other
                // stored state throws.
                if (storedTransaction != null)
                {
                    Log.Error($"There is stored transaction to payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                    var transactionInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<TransactionInfo>(storedTransaction.TransactionInfo);
                    if (transactionInfo.Result == null || transactionInfo.Result.ResultCode == ResultCode.OK)
                        if (!string.IsNullOrEmpty(transactionInfo.FiscalNumber) && int.TryParse(transactionInfo.DocumentNumber, out var documentNumber))
                            return GetCashRegisterData(documentNumber, documentNumber);
                    throw new DeviceException($"There is stored transaction to payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                }
                efrTransaction = EfstaSkProtocol.Factory.CreateOrderTransaction(chequeTask, order);
                efrTransactionResult = EfstaSkService.Register(efrTransaction);
            }
            else
            {
                Log.Info($"Start of payment return for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

                // Если order ранее не было промоден - выдать ошибку
                var paymentTransaction = EfstaSkPlugin.DataStorage.TryGetPaymentTransaction(chequeTask.OrderId);
                // A refund can only void a sale whose transaction was stored by this class when
                // the sale was made.
                if (paymentTransaction == null)
                {
                    Log.Error($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                    throw new DeviceException($"There is no stored transaction to return payment of order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                }

                string returnReason = null;
                // The keyboard is shown until a non-blank reason is typed. A true answer from the
                // yes/no popup shows the keyboard again, and a false answer leaves the loop with a
                // blank reason, which throws below.
                if (viewManager != null)
                {
                    do
                    {
                        returnReason = viewManager.ShowKeyboard(
                            string.Format(EfstaSkResources.InputPaymentReturnReasonTitleFormat, chequeTask.OrderNumber), "", false);
                        if (!string.IsNullOrWhiteSpace(returnReason))
                            break;
                    } while (viewManager.ShowYesNoPopup(EfstaSkResources.WarningTitle,
                        EfstaSkResources.InputPaymentReturnReasonCancellationConfirmation));

                    if (string.IsNullOrWhiteSpace(returnReason))
                    {
                        Log.Warn($"Payment return canceled for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");
                        throw new DeviceException(EfstaSkResources.PaymentReturnCanceled, chequeTask.OrderNumber);
                    }
                }
                else
                    Log.Warn($"Payment return reason is not specified for order #{chequeTask.OrderNumber} ({chequeTask.OrderId}).");

                // The stored sale's transaction data is passed to the void factory.
                var transactionInfo = JsonHelper.DeserializeFromJson<TransactionInfo>(paymentTransaction.TransactionInfo);
                efrTransaction = EfstaSkProtocol.Factory.CreateOrderTransactionVoid(chequeTask, order, transactionInfo, returnReason);
                efrTransactionResult = EfstaSkService.RegisterVoid(efrTransaction);
            }
            // Throws on an error result before any local totals or stored transactions change.
            EfstaSkService.CheckError(efrTransactionResult.TraC.Result);
            UpdateDBRegisterData(chequeTask);
            // A sale stores the sent transaction together with its result under the order id. A
            // refund deletes that entry, so the same order cannot be voided twice.
            if (!chequeTask.IsRefund)
            {
                var transactionInfoJson = JsonHelper.SerializeToJson(new TransactionInfo(efrTransaction, efrTransactionResult));
                EfstaSkPlugin.DataStorage.CreatePaymentTransaction(chequeTask.OrderId, transactionInfoJson);
            }
            else
                EfstaSkPlugin.DataStorage.RemovePaymentTransaction(chequeTask.OrderId);

            // Печать фискального документа
            var printer = PluginContext.Operations.TryGetBillPrinter(OrderHelpers.GetFirstSectionOrDefault(order), true) ??
                          PluginContext.Operations.TryGetReceiptChequePrinter();
            // If neither the section's bill printer nor the receipt printer is found, nothing is
            // printed and the cheque still succeeds.
            if (printer != null)
                PrintDocument(printer, PrintDocumentGenerator.GenerateReceiptDocument(efrTransaction, efrTransactionResult, order), cashier);

            // The fiscal document number from the service is returned as both the document number
            // and the sale number.
            var resultId = efrTransactionResult.TraC.FiscalData.DocumentNumber;
            return GetCashRegisterData(resultId, resultId);
        }

        #region IDevice members

        public Guid DeviceId { get; }
        public string DeviceName => EfstaSkResources.CashRegisterName;

        #endregion IDevice members

        #region Credentials

        /// <summary>
        /// Signs in through the operation service with the pin from the plug-in's settings.
        /// </summary>
        public static ICredentials GetCredentials(IOperationService os)
        {
            return os.AuthenticateByPin(PluginPin);
        }

        #endregion Credentials

        #region Methods

        /// <summary>
        /// CallerMemberName fills in the calling method's name, so callers pass no argument.
        /// </summary>
        private static void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            Log.Info("EfstaSkCashRegister." + methodName);
        }

        /// <summary>
        /// Looks up the register info and its open cafe session on every read. It is null when no
        /// session is open. Nullable.Value throws InvalidOperationException if the settings have no
        /// device id.
        /// </summary>
        private int? SessionNumber
        {
            get
            {
                var cashRegisterInfo = PluginContext.Operations.GetCashRegisterInfoById(settings.DeviceId.Value);
                var cafeSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegisterInfo);
                return cafeSession?.Number;
            }
        }

        #endregion Methods

        #region ICashRegister members

        #region IDevice impl

        /// <summary>
        /// Changed only by Start, Stop and, through them, Setup. CheckState compares against
        /// Running.
        /// </summary>
        private Data.Device.State state = Data.Device.State.Stopped;

        /// <summary> Конструктор </summary>
        /// <param name="settings"> Настройки </param>
        public EfstaSkCashRegister(Guid deviceId, CashRegisterSettings settings)
        {
            // The service address is updated from the host and port in the settings before the
            // settings are stored.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            DeviceId = deviceId;
            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(),
                "cash register settings");
            this.settings = settings;
            Log.Info("Current settings:" + settings.DumpToString());
        }

        public DeviceInfo GetDeviceInfo()
        {
            LogMethodInfo();
            var comment = "";
            // A state other than these three leaves the comment empty.
            switch (state)
            {
                case Data.Device.State.Starting:
                    comment = EfstaSkResources.StatusStarting;
                    break;

                case Data.Device.State.Running:
                    comment = EfstaSkResources.StatusRunning;
                    break;

                case Data.Device.State.Stopped:
                    comment = EfstaSkResources.StatusStopped;
                    break;
            }

            return new DeviceInfo { State = state, Comment = comment, Settings = settings };
        }

        /// <summary> Запуск </summary>
        public void Start()
        {
            LogMethodInfo();
            // Starting is set before the work that can fail. If logging or Unsubscribe throws,
            // Stop sets the state back to Stopped and records its audit, and the exception is
            // rethrown. Running is set only after the start audit has been registered.
            state = Data.Device.State.Starting;
            try
            {
                Log.Info($"PosInfo:{GetPosInfoStr(this.DeviceId)}");
                Unsubscribe();
            }
            catch (Exception)
            {
                Stop();
                throw;
            }

            EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.CashRegisterStarted);
            state = Data.Device.State.Running;
        }

        /// <summary>
        /// Builds a multi-line block of restaurant, terminal and register details for the log.
        /// Register name and number come out empty when no register info is found. A missing
        /// terminal would throw on terminal.Id.
        /// </summary>
        private static string GetPosInfoStr(Guid deviceId)
        {
            ITerminal terminal = RestaurantHelpers.CurrentTerminal;
            ICashRegisterInfo cashRegisterInfo = PluginContext.Operations.TryGetCashRegisterInfoById(deviceId);
            return Environment.NewLine + "************************************************************" +
                   Environment.NewLine + "CompanyName          " + RestaurantHelpers.GetCompanyName() +
                   Environment.NewLine + "Country              " + RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.Country +
                   Environment.NewLine + "TaxId                " + RestaurantHelpers.CurrentRestaurant.TaxId +
                   Environment.NewLine + "Code_NAF/APE         " + RestaurantHelpers.CurrentRestaurant.AccountingReasonCode +
                   Environment.NewLine + "TL                   " + RestaurantHelpers.TransactionLocation +
                   Environment.NewLine + "Address              " + RestaurantHelpers.CurrentRestaurant.LegalAddress +
                   Environment.NewLine + "Postcode             " + RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.ZipCode +
                   Environment.NewLine + "City                 " + RestaurantHelpers.CurrentRestaurant.LegalAddressDetailed?.City +
                   Environment.NewLine + "Number_SIRET         " + RestaurantHelpers.CurrentRestaurant.RegistrationNumber +
                   Environment.NewLine + "TT                   " + RestaurantHelpers.TransactionTerminal +
                   Environment.NewLine + "Version              " + ConfigService.Config.LastAppVersion +
                   $"{Environment.NewLine}CashRegisterId       {deviceId}" +
                   Environment.NewLine + "CashRegisterName     " + cashRegisterInfo?.Name +
                   $"{Environment.NewLine}CashRegisterNumber   {cashRegisterInfo?.Number}" +
                   $"{Environment.NewLine}TerminalId           {terminal.Id}" +
                   Environment.NewLine + "DepartmentCode       " + RestaurantHelpers.CurrentRestaurant.DepartmentCode +
                   Environment.NewLine + "TerminalName         " + terminal.Name +
                   Environment.NewLine + "************************************************************";
        }

        /// <summary> Остановка </summary>
        public void Stop()
        {
            LogMethodInfo();
            // Registers the stop audit on every call, including the call from Start's failure path
            // and the call from Setup.
            Unsubscribe();

            EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.CashRegisterStopped);

            state = Data.Device.State.Stopped;
        }

        /// <summary> Установка настроек </summary>
        /// <param name="newSettings"> Новые настройки </param>
        public void Setup(DeviceSettings newSettings)
        {
            if (newSettings == null)
                throw new ArgumentNullException(nameof(newSettings));
            LogMethodInfo();
            // The register is stopped before the settings change and is started again only when
            // Autorun is set. The cast throws if the settings are not CashRegisterSettings.
            Stop();
            settings = (CashRegisterSettings)newSettings;
            ConfigService.UpdateEfrAddress(settings.GetHost(), settings.GetPort(), "cash register settings");
            Log.Info("New settings:" + settings.DumpToString());
            if (newSettings.Autorun)
                Start();
        }

        /// <summary> Удаление драйвера ККМ </summary>
        public void RemoveDevice()
        {
            LogMethodInfo();
            Stop();
        }

        #endregion IDevice impl

        private void CheckState()
        {
            if (state != Data.Device.State.Running)
                throw new DeviceException(EfstaSkResources.DeviceNotInitedError);
        }

        /// <summary>
        /// Throws when the register has no open cafe session, or when that session opened more than
        /// MaxCafeSessionDuration before the local time now. For example, a session opened 25 hours
        /// ago fails, and the message is formatted with 24 hours.
        /// </summary>
        private void CheckDayShiftTimeout()
        {
            var cashRegister = PluginContext.Operations.GetCashRegisterInfoById(this.DeviceId);
            var session = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister) ??
                          throw new DeviceException(EfstaSkResources.CafeSessionIsClosedError);
            if (DateTime.Now - session.OpenTime > MaxCafeSessionDuration)
                throw new DeviceException(EfstaSkResources.TooLongCafeSessionErrorFormat, MaxCafeSessionDuration.TotalHours);
        }

        /// <summary> Закрыть дневные продажи </summary>
        ///<param name="cafeSession"></param>
        /// <param name="task"> Задание на Z-отчет </param>
        /// <param name="cashier"> Кассир </param>
        /// <param name="viewManager"> Структура для взаимодействия с пользовательским интерфейсом </param>
        /// <returns> Информация для API </returns>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();

            ICafeSession session;
            ICashRegisterInfo cashRegister;
            // With no session given, the session is looked up through the device id in the
            // settings. That id must have a value; the lookup may find no open session.
            if (cafeSession == null)
            {
                cashRegister = PluginContext.Operations.GetCashRegisterInfoById(this.settings.DeviceId.Value);
                session = PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister);
            }
            else
            {
                session = cafeSession;
                cashRegister = cafeSession.CashRegister;
            }

            Document document;
            // The markup is fetched before the session-closed transaction is sent, so a missing
            // markup stops the Z report before the service records anything.
            try
            {
                document = PluginContext.Operations.GetReportMarkupById("Z_REPORT", cashRegister);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get Z-report markup.", ex);
                throw;
            }

            var transaction = EfstaSkService.Register(EfstaSkProtocol.Factory.CreateCafeSessionClosedTransaction());
            EfstaSkService.CheckError(transaction.TraC.Result);

            // The session number and open time are passed as null when no session was found.
            EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.CafeSessionClosed, cashier,
                session?.Number, session?.OpenTime.ToCustomString());

            PrintDocument(PluginContext.Operations.GetReportPrinter(), document, cashier);
            return GetCashRegisterData();
        }

        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            LogMethodInfo();
            return new CashRegisterStatus();
        }

        /// <summary> Распечатать X-отчет </summary>
        ///<param name="task"></param>
        /// <param name="cashier"> Кассир </param>
        /// <param name="viewManager"> Структура для взаимодействия с пользовательским интерфейсом </param>
        /// <returns> Информация для API </returns>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();

            // Markup loading and transaction registration share one try block, so a failure in
            // either is logged with the markup message and rethrown.
            var cashRegister = PluginContext.Operations.GetCashRegisterInfoById(DeviceId);
            Document document;
            try
            {
                document = PluginContext.Operations.GetReportMarkupById("X_REPORT", cashRegister);

                var transaction = EfstaSkService.Register(EfstaSkProtocol.Factory.CreateXReportTransaction(cashier));
                EfstaSkService.CheckError(transaction.TraC.Result);
            }
            catch (Exception ex)
            {
                Log.Error("Cannot get X-report markup.", ex);
                throw;
            }

            PrintDocument(PluginContext.Operations.GetReportPrinter(), document, cashier);
            return GetCashRegisterData();
        }

        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Registers a session-opened transaction for the cashier. No local totals change.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
            CheckState();
            var transaction = EfstaSkService.Register(EfstaSkProtocol.Factory.CreateCafeSessionOpenedTransaction(cashier));
            EfstaSkService.CheckError(transaction.TraC.Result);
            return GetCashRegisterData();
        }

        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(task.Sum);
        }

        /// <summary>
        /// A pay-out is sent as a pay-in with the sum negated, for example 30 becomes -30.
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            return DoPayInOut(-task.Sum);
        }

        /// <summary>
        /// Moves only the cash total by the signed sum. The total income delta is always 0.
        /// </summary>
        private CashRegisterResult DoPayInOut(decimal sum)
        {
            LogMethodInfo();
            var transaction = EfstaSkService.Register(EfstaSkProtocol.Factory.CreatePaymentTransaction(sum));
            EfstaSkService.CheckError(transaction.TraC.Result);
            UpdateDBRegisterData(sum, 0);
            return GetCashRegisterData();
        }

        /// <summary>
        /// Only logs the call. No drawer command is sent.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
            LogMethodInfo();
        }

        public bool IsDrawerOpened()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reports no supported commands.
        /// </summary>
        public QueryInfoResult GetQueryInfo()
        {
            LogMethodInfo();
            return new QueryInfoResult(new List<SupportedCommand>(), false);
        }

        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier)
        {
            throw new NotSupportedException();
        }

        public CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task)
        {
            throw new NotSupportedException();
        }

        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {
            throw new NotSupportedException();
        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fixed capabilities. All three font widths are 48 characters.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            LogMethodInfo();
            return new CashRegisterDriverParameters
            {
                CanPrintText = false,
                CanPrintBarcode = true,
                CanPrintLogo = false,
                CanPrintQRCode = false,
                CanUseFontSizes = false,
                Font0Width = 48,
                Font1Width = 48,
                Font2Width = 48,
                IsCancellationSupported = false,
                ZeroCashOnClose = true,
                IsBillTaskSupported = false,
                PrintNonFiscalPrepayCheque = true,
            };
        }

        /// <summary>
        /// A failed print does not throw. It is recorded as a printer-unavailable audit event for
        /// the cashier.
        /// </summary>
        public static void PrintDocument(IPrinterQueueRef printer, Document document, IUser cashier)
        {
            if (!PluginContext.Operations.Print(printer, document))
                EfstaSkService.RegisterAudit(EfstaSkProtocol.AuditEvent.PrinterUnavailable, cashier);
        }

        #endregion ICashRegister members

        /// <summary>
        /// Disposes the resources field when it is set. Remoting exceptions are ignored, and other
        /// exceptions are logged and not rethrown, so Start and Stop go on.
        /// </summary>
        private void Unsubscribe()
        {
            try
            {
                resources?.Dispose();
            }
            catch (RemotingException)
            { }
            catch (Exception e)
            {
                PluginContext.Log.Error("Unexpected exception.", e);
            }
        }

        /// <summary>
        /// A refund negates both deltas. For example, cash 20 and result sum 50 become -20 and -50.
        /// The income delta uses ResultSum.
        /// </summary>
        private CacheRegisterState UpdateDBRegisterData(ChequeTask chequeTask)
        {
            var sign = chequeTask.IsRefund ? -1 : 1;
            return UpdateDBRegisterData(sign * chequeTask.CashPayment, sign * chequeTask.ResultSum);
        }

        private CacheRegisterState UpdateDBRegisterData(decimal deltaCache, decimal deltaTotal)
        {
            // Without an open session nothing is stored, and an empty state is returned.
            if (!SessionNumber.HasValue)
                return new CacheRegisterState();

            return EfstaSkPlugin.DataStorage.CreateOrUpdateCacheRegisterState(SessionNumber.Value, deltaCache, deltaTotal);
        }

        /// <summary>
        /// Reads the current totals first and then sets the document and sale numbers on the
        /// result.
        /// </summary>
        private CashRegisterResult GetCashRegisterData(int? documentNumber = null, int? saleNumber = null)
        {
            var result = GetCashRegisterData();
            result.DocumentNumber = documentNumber;
            result.SaleNumber = saleNumber;
            return result;
        }

        public CashRegisterResult GetCashRegisterData()
        {
            LogMethodInfo();
            // Uses the open session's stored state if there is a session, otherwise the most
            // recently stored state. Cash and income are null when no state is stored.
            var registerState = SessionNumber.HasValue
                ? EfstaSkPlugin.DataStorage.GetCacheRegisterState(SessionNumber.Value)
                : EfstaSkPlugin.DataStorage.GetCacheLastRegisterState();
            return new CashRegisterResult(registerState?.Cache, registerState?.TotalIncome, SessionNumber, "", null, null, null, "");
        }

        internal static decimal GetTotalIncomeSum()
        {
            // Reads the most recent stored state rather than one chosen by session. It gives 0
            // when nothing is stored.
            return EfstaSkPlugin.DataStorage.GetCacheLastRegisterState()?.TotalIncome ?? 0;
        }

        /// <summary>
        /// On the first call for an operation context there is no custom data yet. The current
        /// total income is saved into the context and false is returned. A later call with the same
        /// context compares the total against that saved value.
        /// </summary>
        private bool IsChequeOperationSuccessful(ChequeTask chequeTask, IOperationDataContext operationDataContext)
        {
            var stateBefore = GetStateBefore(operationDataContext);
            var currentState = GetCurrentState();
            if (stateBefore != null)
            {
                if (IsChequeOperationSuccessful(chequeTask, stateBefore, currentState))
                {
                    PluginContext.Log.Info($"Checking success for operation {chequeTask.Id}, previous operation attempt successful.");
                    return true;
                }

                PluginContext.Log.Info($"Checking success for operation {chequeTask.Id}, previous operation attempt unsuccessful, continuing.");
            }
            else
            {
                PluginContext.Log.Info($"stateBefore == null, setting customData for operation {chequeTask.Id}");

                operationDataContext.SetCustomData(VerifierState.SerializeState(currentState));
            }

            return false;
        }

        /// <summary>
        /// The expected income change is cash plus the sum of card payments, negated for a refund.
        /// For example, 20 cash and 30 card expect +50, and the same refund expects -50.
        /// </summary>
        private bool IsChequeOperationSuccessful(ChequeTask chequeTask, VerifierState stateBefore, VerifierState currentState)
        {
            var cashSumDiff = chequeTask.CashPayment;
            var totalSumDiff = chequeTask.CashPayment + chequeTask.CardPayments.Sum(item => item.Sum);
            if (chequeTask.IsRefund)
            {
                cashSumDiff = -cashSumDiff;
                totalSumDiff = -totalSumDiff;
            }
            return IsChequeOperationSuccessful(stateBefore, currentState, cashSumDiff, totalSumDiff);
        }

        private bool IsChequeOperationSuccessful(VerifierState stateBefore, VerifierState currentState, decimal expectedCashSumDiff, decimal expectedTotalIncomeSumDiff)
        {
            // Succeeds when either total is missing, or when the change equals the expected one.
            // For example, 100 before, 150 now and an expected 50 gives true, while 100 now gives
            // false.
            if (currentState.TotalIncomeSum == null || stateBefore.TotalIncomeSum == null
                                                    || currentState.TotalIncomeSum - stateBefore.TotalIncomeSum == expectedTotalIncomeSumDiff)
            {
                if (currentState.TotalIncomeSum != null && stateBefore.TotalIncomeSum != null)
                    PluginContext.Log.Info(
                        $"Total income sum deviation: expected diff: {expectedTotalIncomeSumDiff}, but actual diff is: {currentState.TotalIncomeSum.Value - stateBefore.TotalIncomeSum.Value}");

                return true;
            }

            return false;
        }

        private VerifierState GetCurrentState()
        {
            // Never holds a null total, because GetTotalIncomeSum falls back to 0.
            return new VerifierState() { TotalIncomeSum = GetTotalIncomeSum() };
        }

        private static VerifierState GetStateBefore(IOperationDataContext operationDataContext)
        {
            // Empty or missing custom data means no earlier attempt was saved.
            if (string.IsNullOrEmpty(operationDataContext.GetCustomData()))
                return null;
            return VerifierState.DeserializeState(operationDataContext.GetCustomData());
        }
    }
}
