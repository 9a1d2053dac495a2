// Stand-in for the Velnemex payment terminal, a device. It serves one connection at a time on
// 127.0.0.1, one JSON message per line, and computes every answer from the request.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Terminal
{
    public class TerminalServer
    {
        /// <summary>
        /// Totals above this, in hundredths, are declined.
        /// </summary>
        private const long Limit = 1000000;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly TcpListener listener;
        private readonly string currency;
        private readonly int cardWaitMs;
        private long reference;
        private Dictionary<string, object> last;

        public TerminalServer(int port, string currency, int cardWaitMs)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.currency = currency;
            this.cardWaitMs = cardWaitMs;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            _ = AcceptAsync();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        await new Connection(this, client.GetStream()).ServeAsync();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("connection ended: " + e.Message);
                    }
                }
            }
        }

        private class Connection
        {
            private readonly TerminalServer terminal;
            private readonly StreamReader reader;
            private readonly StreamWriter writer;
            private Task<string> pending;

            public Connection(TerminalServer terminal, Stream stream)
            {
                this.terminal = terminal;
                this.reader = new StreamReader(stream, Utf8);
                this.writer = new StreamWriter(stream, Utf8) { NewLine = "\n", AutoFlush = true };
            }

            public async Task ServeAsync()
            {
                while (true)
                {
                    string line = await (pending ?? reader.ReadLineAsync());
                    pending = null;
                    if (line == null)
                    {
                        return;
                    }
                    JObject message;
                    try
                    {
                        message = JObject.Parse(line);
                    }
                    catch (JsonException)
                    {
                        await SendEventAsync("825", "Unknown message");
                        continue;
                    }
                    var data = ((message["data"] as JObject) ?? new JObject()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
                    switch ((string)message["message_type"])
                    {
                        case "get_properties":
                            await SendAsync("ok", new Dictionary<string, string> { { "currency_code", terminal.currency }, { "terminal_id", TerminalId } });
                            break;
                        case "get_last_transaction":
                            await (terminal.last == null ? SendEventAsync("825", "No transaction") : SendAsync(terminal.last));
                            break;
                        case "init_transaction":
                            await TransactionAsync(data);
                            break;
                        case "cancel":
                            // A cancel that arrives after the transaction has ended needs no answer.
                            break;
                        default:
                            await SendEventAsync("825", "Unknown message");
                            break;
                    }
                }
            }

            private async Task TransactionAsync(Dictionary<string, string> request)
            {
                string type = request.GetValueOrDefault("transaction_type");
                if (type == "reversal")
                {
                    await SendAsync(terminal.Reverse());
                    return;
                }
                if (type != "purchase" && type != "cashback" && type != "refund" && type != "deposit")
                {
                    await SendEventAsync("825", "Unknown transaction type");
                    return;
                }
                await SendEventAsync("1", "PRESENT CARD");
                pending = pending ?? reader.ReadLineAsync();
                if (await Task.WhenAny(pending, Task.Delay(terminal.cardWaitMs)) == pending)
                {
                    string line = await pending;
                    pending = null;
                    if (line != null && (string)JObject.Parse(line)["message_type"] == "cancel")
                    {
                        await SendAsync("ok", new Dictionary<string, string> { { "cancel_response", "0" } });
                        await SendEventAsync("825", "Transaction cancelled");
                        return;
                    }
                }
                await SendAsync("card_data", new Dictionary<string, string> { { "pan", Pan } });
                await SendEventAsync("2", "AUTHORIZING");

                var data = new Dictionary<string, string>();
                foreach (var key in new[] { "amount_other", "amount_surcharge", "tip_amount", "vat_amount", "merchant_id" })
                {
                    if (request.ContainsKey(key))
                    {
                        data[key] = request[key];
                    }
                }
                long total = Amount(request, "amount_authorized") + Amount(request, "amount_other");
                bool sale = type == "purchase" || type == "cashback";
                data["transaction_type"] = sale ? "purchase" : type;
                data["amount_authorized"] = total.ToString(CultureInfo.InvariantCulture);
                data["pan"] = Pan;
                data["id_method"] = sale ? "pin_online" : "signature";
                data["account_option"] = "0";
                data["issuer_card_name"] = "VISA";
                await SendAsync(terminal.Final(data, total <= Limit));
            }

            private Task SendEventAsync(string id, string text)
            {
                return SendAsync("event", new Dictionary<string, string> { { "event_id", id }, { "event_text", text } });
            }

            private Task SendAsync(string type, Dictionary<string, string> data)
            {
                return SendAsync(new Dictionary<string, object> { { "message_type", type }, { "data", data } });
            }

            private Task SendAsync(Dictionary<string, object> message)
            {
                return writer.WriteLineAsync(JsonConvert.SerializeObject(message));
            }
        }

        private const string TerminalId = "80012345";
        private const string Pan = "************1234";

        /// <summary>
        /// Reverses the last transaction when it was approved and not itself a reversal; anything
        /// else is declined.
        /// </summary>
        private Dictionary<string, object> Reverse()
        {
            var original = last == null ? null : (Dictionary<string, string>)last["data"];
            if (original == null || original["transaction_status"] != "0" || original["transaction_type"] == "reversal")
            {
                return Final(new Dictionary<string, string> { { "transaction_type", "reversal" } }, false);
            }
            var data = new Dictionary<string, string>(original);
            data["transaction_type"] = "reversal";
            return Final(data, true);
        }

        /// <summary>
        /// Completes a transaction's data with its status and a new reference, adds both receipt
        /// copies and remembers the message as the last transaction.
        /// </summary>
        private Dictionary<string, object> Final(Dictionary<string, string> data, bool approved)
        {
            data["transaction_status"] = approved ? "0" : "6";
            data["retrieval_reference_number"] = (++reference).ToString("D12");
            last = new Dictionary<string, object>
            {
                { "message_type", approved ? "ok" : "not_ok" },
                { "data", data },
                { "receipt", Receipt(data, approved) },
            };
            return last;
        }

        private Dictionary<string, string> Receipt(Dictionary<string, string> data, bool approved)
        {
            long total = Amount(data, "amount_authorized");
            long cash = Amount(data, "amount_other");
            var now = DateTime.Now;
            string type = data["transaction_type"];
            var receipt = new Dictionary<string, string>
            {
                { "agreement_name", "Agreement" },
                { "agreement_number", "1234567" },
                { "bax", TerminalId },
                { "merchant_id", data.GetValueOrDefault("merchant_id", "000000001") },
                { "terminal_id", TerminalId },
                { "transaction_date", now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) },
                { "transaction_time", now.ToString("HH:mm", CultureInfo.InvariantCulture) },
                { "transaction_name", type.ToUpperInvariant() },
                { "currency_text", currency },
                { "base_amount_receipt", Money(total - cash) },
                { "total_amount_receipt", Money(total) },
                { "pan_merchant", Pan },
                { "pan_customer", Pan },
                { "payment_application_name", "VISA DEBIT" },
                { "cless_indication_label", "CONTACTLESS" },
                { "bax_sign_text", "BAX " + TerminalId },
                { "arn", data["retrieval_reference_number"].Substring(6) },
                { "reserveloesning_text", "Reserve solution copy" },
                { "cardholder_string", "Cardholder copy" },
                { "ref_bax_receipt", data["retrieval_reference_number"] },
                { "tvr", "0000008000" },
                { "retrieval_reference_number", data["retrieval_reference_number"] },
                { "aid", "A0000000031010" },
                { "tsi", "E800" },
                { "app_transaction_counter", reference.ToString("D4") },
                { "response_code", approved ? "00" : "51" },
                { "chip_last_online_atc", reference.ToString("D4") },
                { "cvr", "03A00000" },
            };
            if (data.GetValueOrDefault("id_method") == "signature")
            {
                receipt["cashier_signature_text"] = "Cashier signature";
                receipt["cardholder_id_text"] = "Cardholder ID";
                receipt["cardholder_signature_text"] = "Cardholder signature";
            }
            foreach (var copy in new[] { "merchant", "customer" })
            {
                receipt["merchant_id_" + copy + "_text"] = "Merchant";
                receipt["terminal_id_" + copy + "_text"] = "Terminal";
                receipt["user_text_" + copy] = "Store";
                receipt["transaction_name_" + copy] = type.ToUpperInvariant();
                receipt["total_text_" + copy] = "TOTAL";
                receipt["trx_status_" + copy] = approved ? "APPROVED" : "DECLINED";
                receipt["trx_status_desc_" + copy] = approved ? "Authorised online" : "Not authorised";
                receipt["is_copy_text_" + copy] = copy.ToUpperInvariant() + " COPY";
                receipt["save_receipt_" + copy] = "Keep the receipt";
                receipt["footer_msg_" + copy] = "Thank you";
                AddAmount(receipt, data, "amount_other", "cashback_text_" + copy, "Cashback", "cash_amount_receipt");
                AddAmount(receipt, data, "tip_amount", "tip_text_" + copy, "Tip", "tip_amount_receipt");
                AddAmount(receipt, data, "amount_surcharge", "surcharge_text_" + copy, "Surcharge", "surcharge_amount_receipt");
            }
            return receipt;
        }

        private static void AddAmount(Dictionary<string, string> receipt, Dictionary<string, string> data, string amountKey, string textKey, string text, string receiptKey)
        {
            if (data.ContainsKey(amountKey))
            {
                receipt[textKey] = text;
                receipt[receiptKey] = Money(Amount(data, amountKey));
            }
        }

        private static long Amount(Dictionary<string, string> data, string key)
        {
            long amount;
            return long.TryParse(data.GetValueOrDefault(key), out amount) ? amount : 0;
        }

        private static string Money(long hundredths)
        {
            return (hundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
