/*
 * Translates between the engine's EFT objects and the terminal's JSON protocol. Outgoing requests
 * (transaction, reversal, get_last_transaction, get_properties) are serialised to JSON strings and
 * sent through ProcessTransaction. ProcessTransaction passes IsLastMessageAndHandleEvents to the
 * data layer as the callback that decides whether a received message ends the exchange; event
 * messages are turned into progress updates along the way. Replies are deserialised and mapped by
 * JsonResponseToTransactionResponse into a TransactionResponse with an amount breakdown converted
 * from minor units and merchant and customer receipts laid out to the configured line length.
 * Validation helpers check amounts and compare the request currency with the one
 * GetTerminalCurrencyCode reads from the terminal after checking the connection.
 */
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EFT = MelveDex.Engine.Domain.EFT;
using JsonResponse = MelveDex.Engine.Plugin.Velnemex.Switch.JsonResponse;
using JsonRequest = MelveDex.Engine.Plugin.Velnemex.Switch.JsonRequest;


namespace MelveDex.Engine.Plugin.Velnemex.Switch
{
    public partial class EFTSwitch
    {
        /// <summary>
        /// Turns the terminal's raw purchase reply into a TransactionResponse. Malformed JSON
        /// becomes an EFTException with code Unknown whose message carries the raw text. The
        /// mapping leaves AmountBreakdown unset for replies that are not "ok" or "not_ok", so a
        /// default one is filled in afterwards; PurchaseAsync reads AmountBreakdown.CurrencyCode
        /// without a null check.
        /// </summary>
        private EFT.TransactionResponse ProcessPaymentResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessPaymentResponse");
            JsonResponse.TransactionResponse jsonResponse = null;
            try
            {
                jsonResponse = JsonConvert.DeserializeObject<JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFT.EFTException(EFT.EFTException.EFTErrorCode.Unknown, "Could not parse json, received: " + rawResponse, ex);
            }

            var result = new EFT.TransactionResponse();
            JsonResponseToTransactionResponse(ref result, jsonResponse, transactionId, terminalCurrency);
            if (result.AmountBreakdown == null)
            {
                result.AmountBreakdown = new EFT.AmountBreakdown();
            }
            return result;

        }

        /// <summary>
        /// Same parse, map and default-breakdown steps as ProcessPaymentResponse, applied to the
        /// reply to a refund or deposit request.
        /// </summary>
        private EFT.TransactionResponse ProcessRefundResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessRefundResponse");
            JsonResponse.TransactionResponse jsonResponse = null;
            try
            {
                jsonResponse = JsonConvert.DeserializeObject<JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFT.EFTException(EFT.EFTException.EFTErrorCode.Unknown, "Could not parse json, received: " + rawResponse, ex);
            }


            var result = new EFT.TransactionResponse();
            JsonResponseToTransactionResponse(ref result, jsonResponse, transactionId, terminalCurrency);

            if (result.AmountBreakdown == null)
            {
                result.AmountBreakdown = new EFT.AmountBreakdown();
            }
            return result;

        }

        /// <summary>
        /// Same parse, map and default-breakdown steps as ProcessPaymentResponse, applied to the
        /// reply to a reversal request.
        /// </summary>
        private EFT.TransactionResponse ProcessVoidResponse(string rawResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.ProcessVoidResponse");
            JsonResponse.TransactionResponse jsonResponse = null;
            try
            {
                jsonResponse = JsonConvert.DeserializeObject<JsonResponse.TransactionResponse>(rawResponse);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFT.EFTException(EFT.EFTException.EFTErrorCode.Unknown, "Could not parse json, received: " + rawResponse, ex);
            }

            var result = new EFT.TransactionResponse();
            JsonResponseToTransactionResponse(ref result, jsonResponse, transactionId, terminalCurrency);

            if (result.AmountBreakdown == null)
            {
                result.AmountBreakdown = new EFT.AmountBreakdown();
            }
            return result;

        }

        /// <summary>
        /// Runs two separate exchanges with the terminal: one fetches the raw last transaction and
        /// the other reads the terminal currency. It then maps the reply with an empty engine
        /// transaction id, because the terminal reply carries none. A JSON parse error is not
        /// caught here; GetTransactionAsync wraps it as a Failed EFTException.
        /// </summary>
        private async Task<EFT.TransactionResponse> GetLastTransactionAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetLastTransactionAsync");

            string rawResponse = await GetLastRawTransactionDataAsync();
            var jsonResponse = JsonConvert.DeserializeObject<JsonResponse.TransactionResponse>(rawResponse);
            var baseResponse = new EFT.TransactionResponse();
            var terminalCurrency = await GetTerminalCurrencyCode();
            JsonResponseToTransactionResponse(ref baseResponse, jsonResponse, "", terminalCurrency);
            Logger.Log(LoggingLevel.Info, baseResponse.ToString());
            Logger.Log(LoggingLevel.Info, baseResponse.MerchantReceipt.ToString() + "\r\n" + string.Join("\r\n", baseResponse.MerchantReceipt.Lines));
            Logger.Log(LoggingLevel.Info, baseResponse.CustomerReceipt.ToString() + "\r\n" + string.Join("\r\n", baseResponse.CustomerReceipt.Lines));
            return baseResponse;
        }

        /// <summary>
        /// Tries to reconnect once when the status is not Connected. If the status is still not
        /// Connected after that single attempt, it throws an EAException with code Connection.
        /// There is no retry loop.
        /// </summary>
        private async Task CheckConnection()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CheckConnection");
            var conRes = await eaManagement.GetConnectionStatusAsync();
            if (conRes != ConnectionStatus.Connected)
            {
                Logger.Log(LoggingLevel.Debug, "No connection");
                await eaManagement.ReconnectAsync();
                conRes = await eaManagement.GetConnectionStatusAsync();
                if (conRes != ConnectionStatus.Connected)
                {
                    Logger.Log(LoggingLevel.Error, "Failed to connect");
                    throw new EAException(EAException.EAErrorCode.Connection, "Failed to connect");
                }
            }
        }

        /// <summary>
        /// Reads the terminal's last transaction through GetTransactionAsync with an empty
        /// reference. The amount check is skipped when the request has no breakdown or a zero
        /// total. A different non-zero total throws ArgumentException, which VoidAsync rewraps as
        /// an InvalidArgument EFTException; for example, a request of 10.00 against a last total of
        /// 12.50 throws. The method returns true only when the request's EFTTransactionId equals
        /// the last transaction's retrieval reference number.
        /// </summary>
        private async Task<bool> CanVoidTransactionAsync(EFT.VoidRequest request)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CanVoidTransactionAsync");
            var latestValidTransaction = await GetTransactionAsync("");
            if (request.AmountBreakdown != null && request.AmountBreakdown.TotalAmount != 0.0M && latestValidTransaction.AmountBreakdown.TotalAmount != request.AmountBreakdown.TotalAmount)
            {
                Logger.Log(LoggingLevel.Error, "Amount does not match the last transaction, VelneMex can't do a partial void. AmountBreakdown.TotalAmount");
                throw new ArgumentException($"Amount does not match the last transaction, VelneMex can't do a partial void.", "AmountBreakdown.TotalAmount");
            }
            if (latestValidTransaction != null && latestValidTransaction.EFTTransactionId == request.EFTTransactionId)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a version 1 "init_transaction" message whose data holds the transaction type and
        /// the amounts in minor units. If reading MerchantId throws, the error is only logged and
        /// the request is sent without merchant_id. An empty MerchantId is also left out.
        /// </summary>
        private string CreateTransactionRequest(EFT.AmountBreakdown amount, string transactionType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateTransactionRequest");
            JsonRequest.TransactionRequest r = new JsonRequest.TransactionRequest()
            {
                version = 1,
                message_type = "init_transaction",
                data = new Dictionary<string, Object>()
                        {
                            {"transaction_type", transactionType}
                        }
            };
            try
            {
                string merchantId = eaManagement.settingsService.GetValueString(SettingType.MerchantId);
                if (!String.IsNullOrEmpty(merchantId))
                {
                    r.data.Add("merchant_id", merchantId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, String.Format("Error when fetching MerchantId: Exception={0}, Message={1}", ex.GetType().ToString(), ex.Message));
            }

            // With cashback, the authorised amount excludes the cash part. For example, a total of
            // 50.00 with cashback of 20.00 sends amount_authorized 3000 and amount_other 2000.
            if (amount.CashbackAmount != 0.0M)
            {
                r.data.Add("amount_authorized", SendAmountConverter(amount.TotalAmount - amount.CashbackAmount));
                r.data.Add("amount_other", SendAmountConverter(amount.CashbackAmount));
            }
            else
            {
                r.data.Add("amount_authorized", SendAmountConverter(amount.TotalAmount));
            }

            // Surcharge, tip and VAT keys are added only when non-zero, so a zero amount never
            // appears in the request.
            if (amount.SurchargeAmount != 0.0M)
            {
                r.data.Add("amount_surcharge", SendAmountConverter(amount.SurchargeAmount));
            }

            if (amount.TipAmount != 0.0M)
            {
                r.data.Add("tip_amount", SendAmountConverter(amount.TipAmount));
            }

            if (amount.TaxAmount != 0.0M)
            {
                r.data.Add("vat_amount", SendAmountConverter(amount.TaxAmount));
            }

            return JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// Converts to minor units. The cast truncates toward zero, so 12.345 becomes 1234.
        /// VerifyAmount rejects values of 21474836 or more, and for the amounts it checks this
        /// keeps the product at or below 2147483599, within int range.
        /// </summary>
        private int SendAmountConverter(decimal amount)
        {
            return (int)(amount * 100M);
        }

        /// <summary>
        /// The reversal message carries only the transaction type, with no amount or reference.
        /// VoidAsync calls CanVoidTransactionAsync first, which confirms that the target is the
        /// terminal's last transaction.
        /// </summary>
        private string CreateVoidRequest(EFT.VoidRequest voidData)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateVoidRequest");
            JsonRequest.TransactionRequest r = new JsonRequest.TransactionRequest()
            {
                version = 1,
                message_type = "init_transaction",
                data = new Dictionary<string, Object>()
                {
                    {"transaction_type", "reversal"}
                }
            };
            return JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// Builds a version 1 message with no data, asking the terminal for its most recent
        /// transaction.
        /// </summary>
        private string CreateGetLastTransactionRequest()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.CreateGetLastTransactionRequest");
            JsonRequest.BaseRequest r = new JsonRequest.BaseRequest()
            {
                version = 1,
                message_type = "get_last_transaction"
            };
            return JsonConvert.SerializeObject(r);
        }

        /// <summary>
        /// Returns false to keep reading and true when the message is final. Null or empty input
        /// keeps reading. An "event" message with an event_id other than "825" publishes its
        /// event_text, if present, and keeps reading. An event with id "825" or no event_id falls
        /// through to the later checks. "card_data" messages and any message whose data has
        /// cancel_response keep reading; everything else is final. Any failure, including a null
        /// message_type or data, becomes an EFTException.
        /// </summary>
        private bool IsLastMessageAndHandleEvents(string rawData)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.IsLastMessageAndHandleEvents");
            try
            {
                if (String.IsNullOrEmpty(rawData))
                {
                    Logger.Log(LoggingLevel.Verbose, "Received empty string, lets continue");
                    return false;
                }
                JsonResponse.BaseResponse baseResponse = JsonConvert.DeserializeObject<JsonResponse.BaseResponse>(rawData);

                if (baseResponse.message_type.Equals("event"))
                {
                    string eventId = string.Empty;
                    // Only an event_id other than "825" is treated as a progress event here; id
                    // "825" reaches the cancel_response check and otherwise ends the exchange.
                    if (baseResponse.data.TryGetValue("event_id", out eventId) && !eventId.Equals("825"))
                    {
                        string text;
                        if (baseResponse.data.TryGetValue("event_text", out text))
                        {
                            PublishProgressUpdate(text);
                        }
                        return false;
                    }
                }
                else if (baseResponse.message_type.Equals("card_data"))
                {
                    return false;
                }

                string tmp;
                // A cancel acknowledgement is not treated as the end, so the exchange keeps
                // waiting for the transaction's own final reply.
                if (baseResponse.data.TryGetValue("cancel_response", out tmp))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFT.EFTException(EFT.EFTException.EFTErrorCode.Unknown, "Could not parse json, received: " + rawData, ex);
            }

            Logger.Log(LoggingLevel.Verbose, "End of message received, close connection and parse JsonMessage");
            return true;
        }

        /// <summary>
        /// Maps the terminal's transaction_status string. Codes "6", "7" and "8" all become
        /// Declined, and a null status also falls to default. JsonResponseToTransactionResponse
        /// sets ResultCode.Declined only for Failed, so codes mapped to Declined still get
        /// ResultCode.Successful.
        /// </summary>
        private Engine.Domain.EFT.AuthorizationStatus GetAuthorizationStatus(string status)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetAuthorizationStatus");
            switch (status)
            {
                case "0":
                    return Engine.Domain.EFT.AuthorizationStatus.Approved;
                case "3":
                    return Engine.Domain.EFT.AuthorizationStatus.MerchantApproved;
                case "5":
                    return Engine.Domain.EFT.AuthorizationStatus.ICCDeclined;
                case "6":
                    return Engine.Domain.EFT.AuthorizationStatus.Declined;
                case "7":
                    return Engine.Domain.EFT.AuthorizationStatus.Declined;
                case "8":
                    return Engine.Domain.EFT.AuthorizationStatus.Declined;
                // Unknown codes are treated as failure
                default:
                    return Engine.Domain.EFT.AuthorizationStatus.Failed;
            }
        }

        /// <summary>
        /// Maps the id_method string. Null or unlisted values give Unknown.
        /// </summary>
        private Engine.Domain.EFT.EFTVerificationMethod GetVerificationMethod(string method)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetVerificationMethod");
            switch (method)
            {
                case "signature":
                    return Engine.Domain.EFT.EFTVerificationMethod.Signature;
                case "pin_online":
                    return Engine.Domain.EFT.EFTVerificationMethod.OnlinePIN;
                case "pin_offline":
                    return Engine.Domain.EFT.EFTVerificationMethod.OfflinePIN;
                case "pin_offline_and_signature":
                    return Engine.Domain.EFT.EFTVerificationMethod.Offline_PIN_AndSignature;
                case "pin_online_and_signature":
                    return Engine.Domain.EFT.EFTVerificationMethod.Online_PIN_AndSignature;
                case "no_cvm":
                    return Engine.Domain.EFT.EFTVerificationMethod.None;
                default:
                    return Engine.Domain.EFT.EFTVerificationMethod.Unknown;
            }
        }

        /// <summary>
        /// A "deposit" transaction type overrides the account option. Otherwise account_option "0"
        /// and any unlisted or missing value give Card, "2" gives Voucher, "3" gives Cash and "8"
        /// gives Deposit. For example, account_option "3" with type "purchase" gives Cash.
        /// </summary>
        private Engine.Domain.EFT.TenderType GetTenderType(string tenderType, string transactionType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTenderType");
            if (transactionType == "deposit")
            {
                return Engine.Domain.EFT.TenderType.Deposit;
            }
            switch (tenderType)
            {
                case "0":
                    return Engine.Domain.EFT.TenderType.Card;
                case "2":
                    return Engine.Domain.EFT.TenderType.Voucher;
                case "3":
                    return Engine.Domain.EFT.TenderType.Cash;
                case "8":
                    return Engine.Domain.EFT.TenderType.Deposit;
                default:
                    return Engine.Domain.EFT.TenderType.Card;
            }
        }

        /// <summary>
        /// "deposit" is reported as Refund. Types not listed, such as "cashback", which
        /// PurchaseAsync sends, come back as Unknown.
        /// </summary>
        private Engine.Domain.EFT.TransactionType GetTransactionType(string transactionType)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTransactionType");
            switch (transactionType)
            {
                case "purchase":
                    return Engine.Domain.EFT.TransactionType.Payment;
                case "reversal":
                    return Engine.Domain.EFT.TransactionType.Reversal;
                case "refund":
                    return Engine.Domain.EFT.TransactionType.Refund;
                case "deposit":
                    return Engine.Domain.EFT.TransactionType.Refund;
                default:
                    return Engine.Domain.EFT.TransactionType.Unknown;
            }
        }

        /// <summary>
        /// Sends "get_properties" and parses the whole reply as a BaseResponse. It does not check
        /// the connection itself; GetTerminalCurrencyCode calls CheckConnection before it.
        /// </summary>
        private async Task<JsonResponse.BaseResponse> GetPropertiesAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetPropertiesAsync");
            string request = JsonConvert.SerializeObject(new JsonRequest.BaseRequest()
            {
                message_type = "get_properties",
                version = 1
            });
            var res = await ProcessTransaction(request);
            JsonResponse.BaseResponse jsonResponse = null;
            try
            {
                jsonResponse = JsonConvert.DeserializeObject<JsonResponse.BaseResponse>(res);
            }
            catch (JsonReaderException ex)
            {
                Logger.Log(LoggingLevel.Error, "Could not convert the answer from the device to json");
                throw new EFT.EFTException(EFT.EFTException.EFTErrorCode.Unknown, "Could not parse json, received: " + res, ex);
            }
            return jsonResponse;
        }

        /// <summary>
        /// Every request goes through the data layer with IsLastMessageAndHandleEvents as the
        /// end-of-exchange test. The returned string is the message that test accepted as final.
        /// </summary>
        private async Task<string> ProcessTransaction(string rawRequest)
        {
            return await eaManagement.Dal.ProcessTransactionAsync(eaManagement.settingsService, rawRequest, IsLastMessageAndHandleEvents);
        }

        /// <summary>
        /// "ok" and "not_ok" replies get the same full mapping, so the outcome comes from
        /// transaction_status and not from the message type. Any other reply, a null reply or a
        /// null message_type leaves AmountBreakdown and the receipts unset. In that case the status
        /// is Failed and EftMessage is the event_text when present, otherwise "Unknown error". The
        /// engine transaction id is set on both paths.
        /// </summary>
        private void JsonResponseToTransactionResponse(ref EFT.TransactionResponse response, JsonResponse.TransactionResponse jsonResponse, string transactionId, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.JsonResponseToTransactionResponse");
            string errorMsg = string.Empty;
            response.TransactionId = transactionId;
            if (jsonResponse != null && jsonResponse.message_type != null)
            {
                if (jsonResponse.message_type.Equals("ok") || jsonResponse.message_type.Equals("not_ok"))
                {
                    response.AuthorizationStatus = GetAuthorizationStatus(GetDictionaryValue(jsonResponse.data, "transaction_status"));
                    // Produces the status code in brackets followed by the merchant status text,
                    // for example "(0) " plus trx_status_merchant. A missing receipt key appends
                    // nothing.
                    response.EftMessage = $"({GetDictionaryValue(jsonResponse.data, "transaction_status")}) ";
                    response.EftMessage += GetDictionaryValue(jsonResponse.receipt, "trx_status_merchant");
                    response.EFTTransactionId = GetDictionaryValue(jsonResponse.data, "retrieval_reference_number");
                    response.VerificationMethod = GetVerificationMethod(GetDictionaryValue(jsonResponse.data, "id_method"));
                    response.TenderType = GetTenderType(GetDictionaryValue(jsonResponse.data, "account_option"), GetDictionaryValue(jsonResponse.data, "transaction_type"));
                    response.TransactionType = GetTransactionType(GetDictionaryValue(jsonResponse.data, "transaction_type"));
                    response.MaskedCardNumber = GetDictionaryValue(jsonResponse.data, "pan");
                    response.CardIssuer = GetDictionaryValue(jsonResponse.data, "issuer_card_name");

                    // Only a Failed status, meaning an unknown or missing code, yields
                    // ResultCode.Declined; every mapped code counts as Successful here.
                    if (response.AuthorizationStatus == EFT.AuthorizationStatus.Failed)
                    {
                        response.ResultCode = EFT.ResultCode.Declined;
                    }
                    else
                    {
                        response.ResultCode = EFT.ResultCode.Successful;
                    }

                    response.AmountBreakdown = CreateAmountBreakdown(terminalCurrency, jsonResponse);
                    // ReceiptService receives the response after the fields above are set, so
                    // these calls stay after them. The customer receipt is built before the
                    // merchant receipt.
                    response.CustomerReceipt = CreateReceipt(EFT.ReceiptType.Customer, jsonResponse.receipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(response));
                    response.MerchantReceipt = CreateReceipt(EFT.ReceiptType.Merchant, jsonResponse.receipt, ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(response));
                    return;

                }
            }
            // On the failure path, an event message supplies its event_text as the error shown to
            // the caller.
            if (jsonResponse != null && jsonResponse.message_type.Equals("event"))
            {
                errorMsg = GetDictionaryValue(jsonResponse.data, "event_text");
            }
            if (string.IsNullOrWhiteSpace(errorMsg))
            {
                errorMsg = "Unknown error";
            }

            // Fail on NotOk
            response.AuthorizationStatus = EFT.AuthorizationStatus.Failed;
            response.EftMessage = errorMsg;
        }

        /// <summary>
        /// Reads each amount from minor units and divides by 100, so "1250" becomes 12.50. A
        /// missing key leaves that property at its default. A value that does not parse leaves
        /// TryParse's result at 0, giving an amount of 0. The currency comes from the terminal, not
        /// from the reply.
        /// </summary>
        private EFT.AmountBreakdown CreateAmountBreakdown(CurrencyCode terminalCurrency, JsonResponse.TransactionResponse jsonResponse)
        {
            var ab = new EFT.AmountBreakdown();
            string amountString = string.Empty;

            string key = "amount_authorized";
            if (GetDictionaryValue(jsonResponse.data, key, out amountString))
            {
                Decimal theAmount;
                Decimal.TryParse(amountString, out theAmount);
                ab.TotalAmount = theAmount / 100M;
            }
            key = "amount_other";
            if (jsonResponse.data.TryGetValue(key, out amountString))
            {
                Decimal theAmount;
                Decimal.TryParse(amountString, out theAmount);
                ab.CashbackAmount = theAmount / 100M;
            }
            key = "amount_surcharge";
            if (jsonResponse.data.TryGetValue(key, out amountString))
            {
                Decimal theAmount;
                Decimal.TryParse(amountString, out theAmount);
                ab.SurchargeAmount = theAmount / 100M;
            }
            key = "vat_amount";
            if (jsonResponse.data.TryGetValue(key, out amountString))
            {
                Decimal theAmount;
                Decimal.TryParse(amountString, out theAmount);
                ab.TaxAmount = theAmount / 100M;
            }
            key = "tip_amount";
            if (jsonResponse.data.TryGetValue(key, out amountString))
            {
                Decimal theAmount;
                Decimal.TryParse(amountString, out theAmount);
                ab.TipAmount = theAmount / 100M;
            }

            ab.CurrencyCode = terminalCurrency;

            return ab;
        }

        /// <summary>
        /// Only Merchant and Customer receipts get lines. Any other type is returned empty, keeping
        /// only its type and mandatory flag. The type string selects the suffix used for the
        /// per-receipt JSON keys.
        /// </summary>
        private EFT.Receipt CreateReceipt(EFT.ReceiptType type, Dictionary<string, string> rawReceiptData, bool mandatory)
        {
            var receipt = new EFT.Receipt(type, mandatory);
            var typeString = "";
            if (type == EFT.ReceiptType.Merchant)
            {
                typeString = "merchant";
            }
            else if (type == EFT.ReceiptType.Customer)
            {
                typeString = "customer";
            }
            else
            {
                Logger.Log(LoggingLevel.Warning, "Receipt type is not supported");
                return receipt;
            }
            receipt.Lines.AddRange(GenerateReceiptLines(rawReceiptData, typeString, type));
            return receipt;
        }

        /// <summary>
        /// Lays out a fixed sequence of receipt lines from the reply's receipt dictionary. Keys
        /// ending in the type string pick merchant-specific or customer-specific text. Most lines
        /// appear only when their keys exist, but the user-text line, amount line, total line,
        /// dashed separators and blank spacer lines are always added. The signature block differs
        /// by receipt type.
        /// </summary>
        private List<EFT.ReceiptLine> GenerateReceiptLines(Dictionary<string, string> data, string typeString, EFT.ReceiptType type)
        {
            var lines = new List<EFT.ReceiptLine>();

            // Width in characters used for separators, dotted signature lines and the alignment
            // helpers, which read the same setting again.
            var lineLength = eaManagement.settingsService.GetValueInt(SettingType.ReceiptLineLength);

            // agreement_name : agreement_number
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "agreement_name", "agreement_number", ":");

            // BAX: 
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "BAX:", "bax");

            // merchant_id_merchant_text or merchant_id_customer_text
            // terminal_id_merchant_text or terminal_id_customer_text
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "merchant_id_" + typeString + "_text", "merchant_id", ":");
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "terminal_id_" + typeString + "_text", "terminal_id", ":");

            // user_text_merchant or user_text_customer
            var userText = eaManagement.settingsService.GetValueString(SettingType.UserText);
            // Always added, even without the key: a missing label becomes just ":" because a null
            // string concatenates as empty. The right side comes from the UserText setting, not
            // from the reply.
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "user_text_" + typeString) + ":", userText));

            // transaction_date transaction_time
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "transaction_date", "transaction_time", "");

            // Blank spacer line. When a "transaction_name_" key with the type suffix exists, it
            // wins over the generic transaction_name.
            lines.Add(new EFT.ReceiptLine());
            // transaction_name_merchant or transaction_name_customer
            if (data.ContainsKey("transaction_name_" + typeString))
            {
                lines.Add(new EFT.ReceiptLine() { Line = data["transaction_name_" + typeString] });
            }
            else if (data.ContainsKey("transaction_name"))
            {
                lines.Add(new EFT.ReceiptLine() { Line = data["transaction_name"] });
            }

            // currency_text  base_amount_receipt
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "currency_text"), GetDictionaryValue(data, "base_amount_receipt")));

            // cashback_text_merchant or cashback_text_customer    cash_amount_receipt
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "cashback_text_" + typeString, "cash_amount_receipt");
            // tip_text_merchant or tip_text_customer    tip_amount_receipt
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "tip_text_" + typeString, "tip_amount_receipt");
            // surcharge_text_merchant or surcharge_text_customer    surcharge_amount_receipt
            AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref lines, ref data, "surcharge_text_" + typeString, "surcharge_amount_receipt");

            //----------------------------------
            lines.Add(new EFT.ReceiptLine() { Line = "".PadLeft(lineLength, '-') });

            // The total line is always printed, with empty text and amount when the keys are
            // missing, between two full-width dashed separators.
            lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(GetDictionaryValue(data, "total_text_" + typeString), GetDictionaryValue(data, "total_amount_receipt")));

            //----------------------------------
            lines.Add(new EFT.ReceiptLine() { Line = "".PadLeft(lineLength, '-') });

            lines.Add(new EFT.ReceiptLine());
            // The customer signature block needs cashier_signature_text. Its dotted line is two
            // spaces, then dots up to lineLength minus 2, then two spaces; with 32 that is 2 + 28
            // dots + 2 = 32 characters, matching the width.
            if (type == EFT.ReceiptType.Customer)
            {

                // cashier_signature_text only on customer receipt
                if (data.ContainsKey("cashier_signature_text"))
                {
                    // 3 empty rows (for customer to write signature)
                    lines.Add(new EFT.ReceiptLine());
                    lines.Add(new EFT.ReceiptLine());
                    lines.Add(new EFT.ReceiptLine());

                    // dotted line on which to write signature
                    lines.Add(new EFT.ReceiptLine() { Line = "  ".PadRight(lineLength - 2, '.') + "  " });

                    // Signature of cashier
                    lines.Add(CenterString(data["cashier_signature_text"]));
                    lines.Add(new EFT.ReceiptLine());
                }
            }
            else if (type == EFT.ReceiptType.Merchant)
            {
                // cardholder_id_text only on merchant receipt
                // cardholder_signature_text only on merchant receipt
                if (data.ContainsKey("cardholder_id_text") && data.ContainsKey("cardholder_signature_text"))
                {
                    // 2 empty rows (for merchant to write cardholder_id)
                    lines.Add(new EFT.ReceiptLine());
                    // The merchant block is printed only when both cardholder_id_text and
                    // cardholder_signature_text exist, giving two writing spaces with a dotted
                    // line and a centred caption each.
                    lines.Add(new EFT.ReceiptLine());

                    // dotted line on which to write signature
                    lines.Add(new EFT.ReceiptLine() { Line = "  ".PadRight(lineLength - 2, '.') + "  " });
                    // cardholder_id
                    lines.Add(CenterString(data["cardholder_id_text"]));
                    lines.Add(new EFT.ReceiptLine());

                    // 2 empty rows (for merchant to write cardholder_signature)
                    lines.Add(new EFT.ReceiptLine());
                    lines.Add(new EFT.ReceiptLine());

                    // dotted line on which to write signature
                    lines.Add(new EFT.ReceiptLine() { Line = "  ".PadRight(lineLength - 2, '.') + "  " });
                    // cardholder_signature_text
                    lines.Add(CenterString(data["cardholder_signature_text"]));
                    lines.Add(new EFT.ReceiptLine());
                }
            }

            // PAN
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "pan_" + typeString);
            // payment_application_name
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "payment_application_name");
            // cless_indication_label
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "cless_indication_label");
            if (type == EFT.ReceiptType.Merchant)
            {
                // bax_sign_text only on merchant receipt
                AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "bax_sign_text");
            }
            // ARN :
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ARN:", "arn");

            //----------------------------------
            lines.Add(new EFT.ReceiptLine() { Line = string.Empty.PadLeft(lineLength, '-') });

            // trx_status_merchant or trx_status_customer
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "trx_status_" + typeString);
            // trx_status_desc_merchant or trx_status_desc_customer
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "trx_status_desc_" + typeString);

            // is_copy_text_merchant or is_copy_text_customer
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "is_copy_text_" + typeString);
            if (type == EFT.ReceiptType.Customer)
            {
                // copy of reserve arrangement
                AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "reserveloesning_text");
            }

            //----------------------------------
            lines.Add(new EFT.ReceiptLine() { Line = string.Empty.PadLeft(lineLength, '-') });

            // cardholder_string
            AddLineToReceiptIfKeyFoundInJson(ref lines, ref data, "cardholder_string");
            // REF(BAX):
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "REF(BAX):", "ref_bax_receipt");
            // TVR:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "TVR:", "tvr");
            // REF:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "REF:", "retrieval_reference_number");
            // AID:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "AID:", "aid");
            // TSI:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "TSI:", "tsi");
            // ATC:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ATC:", "app_transaction_counter");
            // ARC:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "ARC:", "response_code");
            // LOAR:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "LOAR:", "chip_last_online_atc");
            // CVR:
            AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref lines, ref data, "CVR:", "cvr");

            // save_receipt_merchant or save_receipt_customer
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "save_receipt_" + typeString);
            // footer_msg_merchant or footer_msg_customer
            AddCenteredLineToReceiptIfKeyFoundInJson(ref lines, ref data, "footer_msg_" + typeString);

            // The line order follows the order of the calls above; lines whose keys are absent are
            // skipped without leaving gaps.
            return lines;
        }

        /// <summary>
        /// Right-aligns the value so the line fills ReceiptLineLength. With length 32, "TVR:" is
        /// followed by the value padded to 28 characters. A value that is too long is kept whole
        /// and overruns the width. A left part longer than the width makes PadLeft throw. A missing
        /// (null) part counts as empty.
        /// </summary>
        private EFT.ReceiptLine CreateStringWithTextAlignedToLeftAndRightEdge(string left, string right)
        {
            var leftLength = left?.Length ?? 0;

            var lineLength = eaManagement.settingsService.GetValueInt(SettingType.ReceiptLineLength);
            var rightPadding = lineLength - leftLength;
            string paddedRightSide = (right ?? string.Empty).PadLeft(rightPadding);
            return new EFT.ReceiptLine() { Line = left + paddedRightSide };
        }


        /// <summary>
        /// Pads only on the left, to (lineLength + text length) / 2 using integer division. With
        /// width 32 and an 8-character text, that is 20, giving 12 spaces and then the text. Text
        /// wider than the line is returned unchanged.
        /// </summary>
        private EFT.ReceiptLine CenterString(string text)
        {
            var stringLength = text.Length;
            var lineLength = eaManagement.settingsService.GetValueInt(SettingType.ReceiptLineLength);
            var paddedLength = (lineLength + stringLength) / 2;
            string paddedString = text.PadLeft(paddedLength);
            return new EFT.ReceiptLine() { Line = paddedString };
        }


        /// <summary>
        /// Copies the value as it is, with no alignment or width handling.
        /// </summary>
        private void AddLineToReceiptIfKeyFoundInJson(ref List<EFT.ReceiptLine> lines, ref Dictionary<string, string> data, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(new EFT.ReceiptLine() { Line = data[key] });
            }

        }

        /// <summary>
        /// Adds the value centred by CenterString, only when the key exists.
        /// </summary>
        private void AddCenteredLineToReceiptIfKeyFoundInJson(ref List<EFT.ReceiptLine> lines, ref Dictionary<string, string> data, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(CenterString(data[key]));
            }

        }

        /// <summary>
        /// Prints a fixed label on the left and the reply value flush to the right edge, only when
        /// the key exists.
        /// </summary>
        private void AddLineToReceiptIfKeyFoundInJsonWithFixedStringOnLeftAndJsonValueOnRightEdge(ref List<EFT.ReceiptLine> lines, ref Dictionary<string, string> data, string fixedString, string key)
        {
            if (data.ContainsKey(key))
            {
                lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(fixedString, data[key]));
            }

        }

        /// <summary>
        /// Needs both keys. The delimiter is appended to the left value, so "agreement_name" with
        /// ":" prints "name:" at the left and the number flush right.
        /// </summary>
        private void AddLineToReceiptIfKeysFoundInJsonWithJsonValueOnLeftEdgeAndJsonValueOnRightEdge(ref List<EFT.ReceiptLine> lines, ref Dictionary<string, string> data, string keyLeft, string keyRight, string delimiter = "")
        {
            if (data.ContainsKey(keyRight) && data.ContainsKey(keyLeft))
            {
                lines.Add(CreateStringWithTextAlignedToLeftAndRightEdge(data[keyLeft] + delimiter, data[keyRight]));
            }

        }

        /// <summary>
        /// Runs in order: a null breakdown is rejected first, then a zero total, then the range of
        /// total, cashback and tip, and finally the currency. Surcharge and tax amounts are not
        /// range-checked by this method.
        /// </summary>
        private void VerifyRequestData(EFT.BaseRequest request, CurrencyCode terminalCurrency)
        {
            Logger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");
            if (request.AmountBreakdown == null)
            {
                Logger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFT.EFTArgumentException(EFT.EFTException.EFTErrorCode.InvalidArgument, EFT.ParamName.AmountBreakdown, "Needs to have a value");
            }
            if (request.AmountBreakdown.TotalAmount == 0m)
            {
                Logger.Log(LoggingLevel.Error, "Amount can't be equal to 0");
                throw new EFT.EFTArgumentException(EFT.EFTException.EFTErrorCode.InvalidArgument, EFT.ParamName.TotalAmount, "Amount can't be equal to 0");
            }

            VerifyAmount(request.AmountBreakdown.TotalAmount, EFT.ParamName.TotalAmount);
            VerifyAmount(request.AmountBreakdown.CashbackAmount, EFT.ParamName.CashbackAmount);
            VerifyAmount(request.AmountBreakdown.TipAmount, EFT.ParamName.TipAmount);

            VerifyCurrencyCode(request.AmountBreakdown, terminalCurrency);

        }

        /// <summary>
        /// Zero passes, negatives are rejected, and 21474836 or more is rejected. The largest
        /// accepted two-decimal value, 21474835.99, becomes 2147483599 minor units, which fits in
        /// an int.
        /// </summary>
        private void VerifyAmount(decimal amount, EFT.ParamName paramName)
        {
            if (amount == 0m)
            {
                return;
            }
            if (amount < 0m)
            {
                Logger.Log(LoggingLevel.Error, "Amount can't be less than zero");
                throw new EFT.EFTArgumentException(EFT.EFTException.EFTErrorCode.InvalidArgument, paramName, "Amount can't be less than zero.");
            }
            if (amount >= 21474836m)
            {
                Logger.Log(LoggingLevel.Error, "Amount can't be larger than " + 21474836);
                throw new EFT.EFTArgumentException(EFT.EFTException.EFTErrorCode.InvalidArgument, paramName, "Amount can't be larger than " + 21474836);
            }
        }

        /// <summary>
        /// A terminal currency of Unknown, when properties lack currency_code, fails this check
        /// unless the request's currency is also Unknown.
        /// </summary>
        private void VerifyCurrencyCode(EFT.AmountBreakdown ab, CurrencyCode terminalCurrency)
        {
            if (ab.CurrencyCode != terminalCurrency)
            {
                Logger.Log(LoggingLevel.Error, "Currency code mismatch");
                throw new EFT.EFTArgumentException(EFT.EFTException.EFTErrorCode.InvalidArgument, EFT.ParamName.CurrencyCode, ab.CurrencyCode.ToString(), "Currency code mismatch");
            }
        }

        /// <summary>
        /// Checks the connection, then queries properties. Returns Unknown when the reply, its data
        /// or the currency_code key is missing; otherwise it returns the code looked up by
        /// CurrencyCodeService.
        /// </summary>
        private async Task<CurrencyCode> GetTerminalCurrencyCode()
        {
            Logger.Log(LoggingLevel.Debug, "EFT.GetTerminalCurrencyCode");
            var terminalCurrency = CurrencyCode.Unknown;
            await CheckConnection();
            JsonResponse.BaseResponse terminalProperties = await GetPropertiesAsync();
            if (terminalProperties != null && terminalProperties.data != null)
            {
                string terminalCurrencyStr = string.Empty;
                if (GetDictionaryValue(terminalProperties.data, "currency_code", out terminalCurrencyStr))
                {
                    terminalCurrency = CurrencyCodeService.Instance.GetCurrencyCode(terminalCurrencyStr);
                }
            }
            return terminalCurrency;
        }

        /// <summary>
        /// The out value is overwritten by TryGetValue, so a missing key yields null, not the empty
        /// string set first.
        /// </summary>
        private bool GetDictionaryValue(Dictionary<string, string> data, string key, out string stringValue)
        {
            stringValue = string.Empty;
            return data.TryGetValue(key, out stringValue);
        }

        /// <summary>
        /// Returns null for a missing key. Callers such as the receipt builders treat null as empty
        /// when concatenating or padding.
        /// </summary>
        private string GetDictionaryValue(Dictionary<string, string> data, string key)
        {
            string stringValue = string.Empty;
            data.TryGetValue(key, out stringValue);
            return stringValue;
        }
    }
}
