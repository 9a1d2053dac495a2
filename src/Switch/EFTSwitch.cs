/*
 * Implements IEFT and IPED for a payment terminal reached through an EAManagementSwitch. Purchase,
 * refund and void read the terminal currency, which first checks the connection, then validate and
 * build a JSON request. They set the cancel state to Enabled while the exchange runs and map the
 * reply, copying the request currency when the reply's is Unknown. The finally block always resets
 * the cancel state to Disabled. EFTArgumentException and EFTException are rethrown,
 * ArgumentException becomes InvalidArgument, and anything else becomes Failed. CancelAsync sends a
 * cancel message only while an exchange is in progress, and terminal events reach callers through
 * ProgressUpdate.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using JsonRequest = MelveDex.Engine.Plugin.Velnemex.Switch.JsonRequest;
using JsonResponse = MelveDex.Engine.Plugin.Velnemex.Switch.JsonResponse;

namespace MelveDex.Engine.Plugin.Velnemex.Switch
{
    public abstract partial class EFTSwitch : IEFT, IPED
    {

        /// <summary>
        /// Provides settings, the data layer that carries messages and the connection status. The
        /// constructor sets it and it is read by every exchange.
        /// </summary>
        protected EAManagementSwitch eaManagement;
        /// <summary>
        /// Written by the transaction methods and by CancelAsync; it decides whether a cancel
        /// request is sent to the terminal.
        /// </summary>
        private CancelState cancelState = CancelState.Disabled;

        /// <summary>
        /// Raised with the event_text of terminal event messages while an exchange is running.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        #region Constructor

        /// <summary>
        /// Accepts only an EAManagementSwitch; any other implementation, or null, throws an
        /// EAException with code Failed.
        /// </summary>
        public EFTSwitch(IEAManagement eaManagement)
        {
            if (eaManagement is EAManagementSwitch)
            {
                this.eaManagement = eaManagement as EAManagementSwitch;
            }
            else
            {
                Logger.Log(LoggingLevel.Error, "Unknown EA management");
                throw new EAException(EAException.EAErrorCode.Failed, "Unknown EA management");
            }
        }
        #endregion

        #region notimplemented
        public bool HasJournalScreen
        {
            get { return false; }
        }
        #endregion

        #region EFT methods
        /// <summary>
        /// Rejects manual entry before contacting the terminal. Cancellation becomes possible only
        /// after validation and request building, so CancelAsync called earlier sends nothing.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            Logger.Log(LoggingLevel.Debug, "PurchaseAsync()");
            Logger.Log(LoggingLevel.Info, purchaseRequest.ToString());

            try
            {
                //Request verification
                CheckIfSupported(purchaseRequest);
                var terminalCurrency = await GetTerminalCurrencyCode();
                VerifyRequestData(purchaseRequest, terminalCurrency);

                //Convert to switch request 
                string request;
                // Any positive cashback sends transaction type "cashback"; for example, 20.00
                // cashback on a 50.00 total.
                if (purchaseRequest.AmountBreakdown.CashbackAmount > 0.0M)
                {
                    request = CreateTransactionRequest(purchaseRequest.AmountBreakdown, "cashback");
                }
                else
                {
                    request = CreateTransactionRequest(purchaseRequest.AmountBreakdown, "purchase");
                }
                cancelState = CancelState.Enabled;
                //Send request and get response from velnemex
                var response = await ProcessTransaction(request);
                //Convert response to EFT response
                var result = ProcessPaymentResponse(response, purchaseRequest.TransactionId, terminalCurrency);
                // The terminal's currency replaces Unknown only when properties lacked it; in that
                // case the request's own currency is reported.
                if (result.AmountBreakdown.CurrencyCode == CurrencyCode.Unknown)
                {
                    result.AmountBreakdown.CurrencyCode = purchaseRequest.AmountBreakdown.CurrencyCode;
                }

                Logger.Log(LoggingLevel.Info, result.ToString());
                if (result.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, result.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", result.MerchantReceipt.Lines));
                }
                if (result.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, result.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", result.CustomerReceipt.Lines));
                }
                return result;
            }
            catch (EFTArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + e.Message);
                throw;
            }
            catch (ArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + e.Message);
                // Plain ArgumentExceptions are rewrapped so callers see only EFT exception types.
                throw new EFTException(EFTException.EFTErrorCode.InvalidArgument, e.Message, e);
            }
            catch (EFTException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Exception in purchase (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
            }
            finally
            {
                // Always runs, so a finished, failed or cancelled purchase leaves the state
                // Disabled and a later CancelAsync does nothing.
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// Unlike purchase, this method has no manual-entry check. A Deposit tender sends type
        /// "deposit" and anything else sends "refund"; both map back as TransactionType.Refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            Logger.Log(LoggingLevel.Debug, "RefundAsync()");
            Logger.Log(LoggingLevel.Info, refundRequest.ToString());

            try
            {
                //Request verification
                var terminalCurrency = await GetTerminalCurrencyCode();
                VerifyRequestData(refundRequest, terminalCurrency);

                //Convert to Switch request 
                string request;

                if (refundRequest.TenderType == TenderType.Deposit)
                {
                    request = CreateTransactionRequest(refundRequest.AmountBreakdown, "deposit");
                }
                else
                {
                    request = CreateTransactionRequest(refundRequest.AmountBreakdown, "refund");
                }

                cancelState = CancelState.Enabled;
                //Send request and get response from velnemex
                var rawResponse = await ProcessTransaction(request);
                //Convert response to EFT response
                var result = ProcessRefundResponse(rawResponse, refundRequest.TransactionId, terminalCurrency);

                Logger.Log(LoggingLevel.Info, result.ToString());
                if (result.MerchantReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, result.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", result.MerchantReceipt.Lines));
                }
                if (result.CustomerReceipt != null)
                {
                    Logger.Log(LoggingLevel.Info, result.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", result.CustomerReceipt.Lines));
                }
                // Here the currency fallback runs after logging, so the logged result may still
                // show Unknown.
                if (result.AmountBreakdown.CurrencyCode == CurrencyCode.Unknown)
                {
                    result.AmountBreakdown.CurrencyCode = refundRequest.AmountBreakdown.CurrencyCode;
                }
                return result;
            }
            catch (EFTArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + e.Message);
                throw;
            }
            catch (ArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.InvalidArgument, e.Message, e);
            }
            catch (EFTException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Exception in refund (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
            }
            finally
            {
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// Voids only the terminal's last transaction. A reference mismatch returns a Declined
        /// response without sending a reversal; that response has no breakdown or receipts.
        /// VerifyRequestData is not run. The eligibility check queries the terminal again,
        /// including a second currency lookup.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            Logger.Log(LoggingLevel.Debug, "VoidAsync()");
            Logger.Log(LoggingLevel.Info, voidRequest.ToString());

            try
            {
                var terminalCurrency = await GetTerminalCurrencyCode();
                var isVoidable = await CanVoidTransactionAsync(voidRequest);

                if (!isVoidable)
                {
                    return new TransactionResponse()
                    {
                        TransactionId = voidRequest.TransactionId,
                        EFTTransactionId = voidRequest.EFTTransactionId,
                        AuthorizationStatus = AuthorizationStatus.Declined,
                        EftMessage = "Terminal reference ID in the request did not match the last transaction"
                    };
                }

                string request = CreateVoidRequest(voidRequest);
                cancelState = CancelState.Enabled;
                var rawResponse = await ProcessTransaction(request);
                var result = ProcessVoidResponse(rawResponse, voidRequest.TransactionId, terminalCurrency);
                if (result.AmountBreakdown.CurrencyCode == CurrencyCode.Unknown)
                {
                    result.AmountBreakdown.CurrencyCode = voidRequest.AmountBreakdown.CurrencyCode;
                }

                Logger.Log(LoggingLevel.Info, result.ToString());
                Logger.Log(LoggingLevel.Info, result.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", result.MerchantReceipt.Lines));
                Logger.Log(LoggingLevel.Info, result.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", result.CustomerReceipt.Lines));

                return result;
            }
            catch (EFTArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTArgumentException: " + e.Message);
                throw;
            }
            catch (ArgumentException e)
            {
                Logger.Log(LoggingLevel.Error, "ArgumentException: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.InvalidArgument, e.Message, e);
            }
            catch (EFTException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Exception in void (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
            }
            finally
            {
                cancelState = CancelState.Disabled;
            }
        }

        /// <summary>
        /// Only an empty reference is supported and returns the terminal's last transaction; any
        /// other value throws NotSupported, which the EFTException catch rethrows unchanged.
        /// </summary>
        public async Task<TransactionResponse> GetTransactionAsync(string terminalReferenceID = "")
        {
            Logger.Log(LoggingLevel.Debug, "GetTransactionAsync()");
            try
            {
                if (string.IsNullOrEmpty(terminalReferenceID))
                {
                    return await GetLastTransactionAsync();
                }
                else
                {
                    Logger.Log(LoggingLevel.Error, "Unsupported operation: Searching for transactions");
                    throw new EFTException(EFTException.EFTErrorCode.NotSupported, "Unsupported operation: Searching for transactions");
                }
            }
            catch (EFTException e)
            {
                Logger.Log(LoggingLevel.Error, "EFTException: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Exception in get transaction (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
            }
        }

        /// <summary>
        /// Checks the connection, then returns the unparsed final reply. Every exception, including
        /// an EAException from CheckConnection, is wrapped as a Failed EFTException.
        /// </summary>
        public async Task<String> GetLastRawTransactionDataAsync()
        {
            try
            {
                Logger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");
                string request = CreateGetLastTransactionRequest();
                await CheckConnection();
                return await ProcessTransaction(request);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Exception in get last transaction raw (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
            }
        }

        /// <summary>
        /// Acts only while a transaction is in progress. The state moves to Cancelled before
        /// sending, so a second call does nothing until the running method's finally resets it to
        /// Disabled. The message goes through SendInTransactionMessage on the data layer.
        /// </summary>
        public async Task CancelAsync()
        {
            Logger.Log(LoggingLevel.Debug, "CancelAsync()");

            if (cancelState == CancelState.Enabled)
            {
                cancelState = CancelState.Cancelled;
                JsonRequest.BaseRequest baseRequest = new JsonRequest.BaseRequest()
                {
                    version = 1,
                    message_type = "cancel",
                };
                try
                {
                    await eaManagement.Dal.SendInTransactionMessage(JsonConvert.SerializeObject(baseRequest));
                }
                catch (Exception e)
                {
                    Logger.Log(LoggingLevel.Error, "Exception when canceling (" + e.Message + ")");
                    throw new EFTException(EFTException.EFTErrorCode.Failed, e.Message, e);
                }
            }
        }

        /// <summary>
        /// The NotSupported exception is thrown inside Task.Run and reaches the caller when the
        /// returned task is awaited.
        /// </summary>
        [Obsolete("Method will be depricated in version 2.0, use functions in IReport")]
        public async Task SendBatch()
        {
            await Task.Run(() =>
            {
                //Not Supported in VelneMex
                Logger.Log(LoggingLevel.Debug, "Unsupported operation: ");
                throw new EFTException(EFTException.EFTErrorCode.NotSupported, "Send Batch is not supported by VelneMex");
            });
        }

        /// <summary>
        /// Always reports Success without contacting the terminal.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string clientReferenceId)
        {
            Logger.Log(LoggingLevel.Debug, "StartSessionAsync()");
            return await Task.Run(() =>
            {
                return Engine.Domain.EFT.SessionResponse.Success;
            });
        }

        /// <summary>
        /// Always reports Success without contacting the terminal.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "FinishSessionAsync()");
            return await Task.Run(() =>
            {
                return Engine.Domain.EFT.SessionResponse.Success;
            });
        }
        #endregion

        /// <summary>
        /// Called before any terminal traffic, so a manual-entry purchase fails with NotSupported
        /// without a currency lookup.
        /// </summary>
        private void CheckIfSupported(PurchaseRequest request)
        {
            if (request.ManualEntry)
            {
                throw new EFTException(EFTException.EFTErrorCode.NotSupported, "Manual entry is not supported");
            }
        }

        /// <summary>
        /// Messages are dropped when nothing is subscribed.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            if (ProgressUpdate != null)
            {
                ProgressUpdate.Invoke(message);
            }
        }

        /// <summary>
        /// Disabled means no exchange is running, Enabled means a transaction can be cancelled, and
        /// Cancelled means a cancel message has already been sent.
        /// </summary>
        private enum CancelState
        {
            Disabled = 0,
            Enabled = 1,
            Cancelled = 2,
        }
    }
}
