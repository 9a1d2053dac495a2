/*
 * Runs the Velnemex EFT plug-in through its IEFT interface against a local terminal server and
 * checks sales, refunds, voids, reads, cancels, receipts and error paths. xUnit builds a new
 * instance for each test, so every test gets its own started server, settings store and plug-in,
 * and Dispose stops that server afterwards. The plug-in reaches the terminal only through the
 * shared SettingsService, so a test redirects later calls by changing the port setting. The
 * helpers fill fixed transaction ids that the tests expect back in responses. AnswerWith replaces
 * the terminal with a script of raw reply lines for the protocol error cases.
 */
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Velnemex.Switch;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Terminal;
using Xunit;

namespace MelveDex.Engine.Plugin.Velnemex.Tests
{
    /// <summary>
    /// Joins the plug-in as the engine does, against the terminal stand-in on a free loopback port.
    /// </summary>
    public class EFTVelnemexTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which the constructor reads back
        /// through terminal.Port after Start.
        /// </summary>
        private readonly TerminalServer terminal = new TerminalServer(0, "NOK", 0);
        private readonly SettingsService settings = new SettingsService();
        private readonly IEFT eft;

        public EFTVelnemexTests()
        {
            // Start runs before the port setting is added, because that setting takes its value
            // from terminal.Port.
            terminal.Start();
            settings.AddSetting(new Setting(SettingType.IPAddress, "Terminal IP address", "127.0.0.1", DataType.String, value => true, false, false, false));
            settings.AddSetting(new Setting(SettingType.Port, "Terminal port", terminal.Port, DataType.Integer, value => true, false, false, false));
            // The plug-in sees the settings only through the switch, so later SetValue calls on
            // this same store change where and how it talks, as the port and receipt tests rely
            // on.
            eft = new EFTVelnemex(new EAManagementSwitch(settings));
        }

        public void Dispose()
        {
            // Only the fixture's server is stopped here; a test that starts its own server must
            // stop it itself.
            terminal.Stop();
        }

        /// <summary>
        /// Defaults give a plain NOK sale with no cashback and no manual entry; "POS-1" is the id
        /// the tests expect echoed in TransactionId.
        /// </summary>
        private Task<TransactionResponse> PurchaseAsync(decimal total, decimal cashback = 0m, CurrencyCode currency = CurrencyCode.NOK, bool manualEntry = false)
        {
            var amounts = new AmountBreakdown() { TotalAmount = total, CashbackAmount = cashback, CurrencyCode = currency };
            return eft.PurchaseAsync(new PurchaseRequest() { TransactionId = "POS-1", AmountBreakdown = amounts, ManualEntry = manualEntry });
        }

        private Task<TransactionResponse> RefundAsync(TenderType tenderType)
        {
            // The amount stays fixed at 20 so that only the tender type separates a card refund
            // from a deposit.
            var amounts = new AmountBreakdown() { TotalAmount = 20m, CurrencyCode = CurrencyCode.NOK };
            return eft.RefundAsync(new RefundRequest() { TransactionId = "POS-2", AmountBreakdown = amounts, TenderType = tenderType });
        }

        /// <summary>
        /// The reference must be a sale's EFTTransactionId and the total that sale's whole amount,
        /// or the void is declined or refused.
        /// </summary>
        private Task<TransactionResponse> VoidAsync(string reference, decimal total)
        {
            var amounts = new AmountBreakdown() { TotalAmount = total, CurrencyCode = CurrencyCode.NOK };
            return eft.VoidAsync(new VoidRequest() { TransactionId = "POS-3", EFTTransactionId = reference, AmountBreakdown = amounts });
        }

        #region Jobs

        [Fact]
        public async Task SaleAndCashbackSaleAreApproved()
        {
            var sale = await PurchaseAsync(100m);
            Assert.Equal(AuthorizationStatus.Approved, sale.AuthorizationStatus);
            Assert.Equal(100m, sale.AmountBreakdown.TotalAmount);
            Assert.Equal("POS-1", sale.TransactionId);

            var cashback = await PurchaseAsync(150m, 50m);
            Assert.Equal(AuthorizationStatus.Approved, cashback.AuthorizationStatus);
            Assert.Equal(TransactionType.Payment, cashback.TransactionType);
            // Purchases here come back with OnlinePIN, while refunds come back with Signature.
            Assert.Equal(EFTVerificationMethod.OnlinePIN, cashback.VerificationMethod);
            Assert.Equal((150m, 50m, CurrencyCode.NOK), (cashback.AmountBreakdown.TotalAmount, cashback.AmountBreakdown.CashbackAmount, cashback.AmountBreakdown.CurrencyCode));
            // Each approved transaction carries its own reference, so two sales in a row must
            // differ.
            Assert.NotEqual(sale.EFTTransactionId, cashback.EFTTransactionId);
        }

        [Fact]
        public async Task RefundIsApprovedWithSignature()
        {
            var refund = await RefundAsync(TenderType.Card);
            Assert.Equal((AuthorizationStatus.Approved, TransactionType.Refund, TenderType.Card), (refund.AuthorizationStatus, refund.TransactionType, refund.TenderType));
            Assert.Equal(EFTVerificationMethod.Signature, refund.VerificationMethod);
            // A signed refund makes the merchant copy mandatory.
            Assert.True(refund.MerchantReceipt.Mandatory);
        }

        [Fact]
        public async Task DepositIsARefundWithDepositTender()
        {
            var deposit = await RefundAsync(TenderType.Deposit);
            Assert.Equal((AuthorizationStatus.Approved, TransactionType.Refund, TenderType.Deposit), (deposit.AuthorizationStatus, deposit.TransactionType, deposit.TenderType));
            Assert.Equal(20m, deposit.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task VoidReversesTheLastTransaction()
        {
            var sale = await PurchaseAsync(100m);
            var reversal = await VoidAsync(sale.EFTTransactionId, 100m);
            Assert.Equal((AuthorizationStatus.Approved, TransactionType.Reversal, 100m), (reversal.AuthorizationStatus, reversal.TransactionType, reversal.AmountBreakdown.TotalAmount));
            Assert.Equal("POS-3", reversal.TransactionId);
        }

        [Fact]
        public async Task LastTransactionIsRead()
        {
            var sale = await PurchaseAsync(100m);
            // Called without an id it reads the last transaction; with an id it throws
            // NotSupported.
            var last = await eft.GetTransactionAsync();
            Assert.Equal((sale.EFTTransactionId, TransactionType.Payment, 100m), (last.EFTTransactionId, last.TransactionType, last.AmountBreakdown.TotalAmount));
        }

        [Fact]
        public async Task RawLastTransactionIsTheTerminalsMessage()
        {
            var sale = await PurchaseAsync(100m);
            string raw = await eft.GetLastRawTransactionDataAsync();
            // The raw data is the terminal's JSON text, and EFTTransactionId matches its
            // retrieval_reference_number field.
            Assert.Contains("\"retrieval_reference_number\":\"" + sale.EFTTransactionId + "\"", raw);
        }

        [Fact]
        public async Task CancelEndsATransactionWaitingForTheCard()
        {
            // A second server keeps the transaction open long enough to cancel, and the fixture's
            // server is left untouched.
            var waiting = new TerminalServer(0, "NOK", 10000);
            waiting.Start();
            settings.SetValue(SettingType.Port, waiting.Port);
            // RunContinuationsAsynchronously stops TrySetResult from running the test's
            // continuation inline on the thread that raises ProgressUpdate.
            var presentCard = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            eft.ProgressUpdate += message => presentCard.TrySetResult();

            // The purchase is not awaited here, so the cancel below is sent while the purchase is
            // still running.
            var purchase = PurchaseAsync(100m);
            // The five second limit fails the test instead of hanging it if no progress message
            // arrives.
            await presentCard.Task.WaitAsync(TimeSpan.FromSeconds(5));
            await eft.CancelAsync();
            var response = await purchase;
            waiting.Stop();
            // A cancelled purchase is returned as a Failed response with a message, not thrown.
            Assert.Equal((AuthorizationStatus.Failed, "Transaction cancelled"), (response.AuthorizationStatus, response.EftMessage));
        }

        [Fact]
        public async Task ProgressMessagesArePassedOn()
        {
            var messages = new System.Collections.Generic.List<string>();
            eft.ProgressUpdate += messages.Add;
            await PurchaseAsync(100m);
            // The fixture's terminal sends exactly these two progress texts, in this order.
            Assert.Equal(new[] { "PRESENT CARD", "AUTHORIZING" }, messages);
        }

        [Fact]
        public async Task ReceiptsFollowLineLengthAndUserText()
        {
            var sale = await PurchaseAsync(150m, 50m);
            var customer = sale.CustomerReceipt.Lines.Select(line => line.Line).ToList();
            Assert.True(sale.CustomerReceipt.Mandatory);
            // Lines are filled to the 40 character default: "Store:" padded to 30 plus the 10
            // characters of "Demo Store", and "Cashback" padded to 35 plus "50.00".
            Assert.Contains("Store:".PadRight(30) + "Demo Store", customer);
            Assert.Contains("Cashback".PadRight(35) + "50.00", customer);
            // Padding the 13 character title to 26 leaves 13 spaces before it, centring it on a 40
            // character line.
            Assert.Contains("CUSTOMER COPY".PadLeft(26), customer);
            Assert.Contains("MERCHANT COPY".PadLeft(26), sale.MerchantReceipt.Lines.Select(line => line.Line));

            // New settings take effect on the next purchase: at 32 characters "Store:" is padded
            // to 26 and followed by the 6 characters of "Shop 7", and the separator becomes 32
            // dashes.
            settings.SetValue(SettingType.ReceiptLineLength, "32");
            settings.SetValue(SettingType.UserText, "Shop 7");
            var narrow = (await PurchaseAsync(100m)).CustomerReceipt.Lines.Select(line => line.Line).ToList();
            Assert.Contains("Store:".PadRight(26) + "Shop 7", narrow);
            Assert.Contains(new string('-', 32), narrow);
        }

        [Fact]
        public void ReceiptLineLengthValidatorRefusesBadValues()
        {
            // Both a line length of 10 and text that is not a number are refused, and the stored
            // value stays at its default of 40.
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.ReceiptLineLength, "10"));
            Assert.Throws<ArgumentException>(() => settings.SetValue(SettingType.ReceiptLineLength, "abc"));
            Assert.Equal(40, settings.GetValueInt(SettingType.ReceiptLineLength));
        }

        [Fact]
        public async Task UnreachableTerminalFailsAndTheNextCallReconnects()
        {
            // Binding to port 0 and then stopping the listener yields a loopback port where
            // nothing listens, so the connect is refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            settings.SetValue(SettingType.Port, ((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();
            var failure = await Assert.ThrowsAsync<EFTException>(() => PurchaseAsync(100m));
            Assert.Equal(EFTException.EFTErrorCode.Failed, failure.ErrorCode);
            // The connection failure reaches the caller as an EFTException with code Failed,
            // wrapping the EAException that has code Connection.
            Assert.Equal(EAException.EAErrorCode.Connection, Assert.IsType<EAException>(failure.InnerException).ErrorCode);

            settings.SetValue(SettingType.Port, terminal.Port);
            // Once the port points at a working terminal again, the next call connects, so the
            // earlier failure leaves the plug-in usable.
            Assert.Equal(AuthorizationStatus.Approved, (await PurchaseAsync(100m)).AuthorizationStatus);
        }

        [Fact]
        public async Task SessionsStartAndFinish()
        {
            Assert.Equal(SessionResponse.Success, await eft.StartSessionAsync("client-1"));
            Assert.Equal(SessionResponse.Success, await eft.FinishSessionAsync());
        }

        [Fact]
        public async Task SendBatchIsNotSupported()
        {
            var error = await Assert.ThrowsAsync<EFTException>(() => eft.SendBatch());
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, error.ErrorCode);
        }

        #endregion

        #region Rules and error paths

        [Fact]
        public async Task InvalidRequestsAreRefusedBeforeTheTerminalIsAsked()
        {
            // Each bad value is reported through ParamName with code InvalidArgument: a zero
            // total, a negative cashback, a total the test expects to be too large, and a currency
            // other than NOK.
            var zero = await Assert.ThrowsAsync<EFTArgumentException>(() => PurchaseAsync(0m));
            var negative = await Assert.ThrowsAsync<EFTArgumentException>(() => PurchaseAsync(100m, -1m));
            var tooLarge = await Assert.ThrowsAsync<EFTArgumentException>(() => PurchaseAsync(21474836m));
            var currency = await Assert.ThrowsAsync<EFTArgumentException>(() => PurchaseAsync(100m, currency: CurrencyCode.SEK));
            Assert.Equal((ParamName.TotalAmount, ParamName.CashbackAmount, ParamName.TotalAmount, ParamName.CurrencyCode), (zero.ParamName, negative.ParamName, tooLarge.ParamName, currency.ParamName));
            Assert.All(new[] { zero, negative, tooLarge, currency }, error => Assert.Equal(EFTException.EFTErrorCode.InvalidArgument, error.ErrorCode));

            var manual = await Assert.ThrowsAsync<EFTException>(() => PurchaseAsync(100m, manualEntry: true));
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, manual.ErrorCode);
            // "No transaction" in the raw data shows that none of the refused requests produced a
            // terminal transaction.
            Assert.Contains("No transaction", await eft.GetLastRawTransactionDataAsync());
        }

        [Fact]
        public async Task DeclinedSaleNeedsNoCustomerReceipt()
        {
            // The fixture's terminal declines this amount, and ResultCode stays Successful because
            // the exchange itself finished.
            var declined = await PurchaseAsync(20000m);
            Assert.Equal((AuthorizationStatus.Declined, ResultCode.Successful), (declined.AuthorizationStatus, declined.ResultCode));
            Assert.False(declined.CustomerReceipt.Mandatory);
        }

        [Fact]
        public async Task OnlyTheLastTransactionWithItsWholeAmountIsVoided()
        {
            var sale = await PurchaseAsync(100m);
            // A void with an unknown reference is declined, and the last transaction afterwards is
            // still the Payment, not a Reversal.
            var other = await VoidAsync("999", 0m);
            Assert.Equal(AuthorizationStatus.Declined, other.AuthorizationStatus);
            Assert.Equal(TransactionType.Payment, (await eft.GetTransactionAsync()).TransactionType);

            // Voiding 50 of a 100 sale is refused with InvalidArgument.
            var partial = await Assert.ThrowsAsync<EFTException>(() => VoidAsync(sale.EFTTransactionId, 50m));
            Assert.Equal(EFTException.EFTErrorCode.InvalidArgument, partial.ErrorCode);
        }

        [Fact]
        public async Task OnlyTheLastTransactionCanBeRead()
        {
            var error = await Assert.ThrowsAsync<EFTException>(() => eft.GetTransactionAsync("000000000001"));
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, error.ErrorCode);
        }

        [Fact]
        public async Task CancelWithNothingInFlightSendsNothing()
        {
            // Not connected yet: a cancel that tried to send would fail.
            await eft.CancelAsync();
            // This first purchase must still connect and be approved after the earlier cancel.
            Assert.Equal(AuthorizationStatus.Approved, (await PurchaseAsync(100m)).AuthorizationStatus);
        }

        /// <summary>
        /// A terminal that answers each request with the next of the given lines.
        /// </summary>
        private void AnswerWith(params string[] replies)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Pointing the port setting at this listener makes the plug-in's next connect reach
            // the scripted replies.
            settings.SetValue(SettingType.Port, ((IPEndPoint)listener.LocalEndpoint).Port);
            _ = Task.Run(async () =>
            {
                var stream = (await listener.AcceptTcpClientAsync()).GetStream();
                // The listener stops after the first accept, so only one connection is ever
                // served.
                listener.Stop();
                var reader = new StreamReader(stream);
                foreach (var reply in replies)
                {
                    // Reading one request line before each reply keeps replies in step with
                    // requests, one newline-ended line each way.
                    await reader.ReadLineAsync();
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                }
            });
        }

        /// <summary>
        /// An ok reply with a NOK currency code; each scripted purchase that should get past the
        /// first request starts with this line.
        /// </summary>
        private const string Properties = "{\"message_type\":\"ok\",\"data\":{\"currency_code\":\"NOK\"}}";

        [Fact]
        public async Task ReplyThatIsNotJsonIsUnknown()
        {
            // The first request is answered with text that is not JSON, so the purchase throws
            // with code Unknown.
            AnswerWith("not json");
            var error = await Assert.ThrowsAsync<EFTException>(() => PurchaseAsync(100m));
            Assert.Equal(EFTException.EFTErrorCode.Unknown, error.ErrorCode);
        }

        [Fact]
        public async Task ExchangeEndingOnAnEventWithoutTextIsAnUnknownError()
        {
            // An exchange that ends on an event without text becomes a Failed response with the
            // text "Unknown error".
            AnswerWith(Properties, "{\"message_type\":\"event\",\"data\":{\"event_id\":\"825\"}}");
            var response = await PurchaseAsync(100m);
            Assert.Equal((AuthorizationStatus.Failed, "Unknown error"), (response.AuthorizationStatus, response.EftMessage));
        }

        [Fact]
        public async Task ReceiptWithoutCurrencyAndTotalTextsIsStillLaidOut()
        {
            // The receipt object is empty, yet the receipt is still laid out, including a blank
            // line of 40 spaces.
            AnswerWith(Properties, "{\"message_type\":\"ok\",\"data\":{\"transaction_status\":\"0\"},\"receipt\":{}}");
            var sale = await PurchaseAsync(100m);
            Assert.Equal(AuthorizationStatus.Approved, sale.AuthorizationStatus);
            Assert.Contains(new string(' ', 40), sale.CustomerReceipt.Lines.Select(line => line.Line));
        }

        #endregion
    }
}
