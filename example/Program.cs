// The engine's part, no more: a console POS that creates the plug-in's real classes and runs its jobs.
// dotnet run --project example -- <terminal-ip> <port>, then one command a line on standard input.
using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Plugin.Velnemex;
using MelveDex.Engine.Plugin.Velnemex.Switch;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Feeds NextTransactionId. Only queued commands read it, and those run one after another,
        /// so two increments never overlap.
        /// </summary>
        private static int transactionNumber;

        private static async Task Main(string[] args)
        {
            // Amounts below are parsed with decimal.Parse and printed with the "0.00" format, both
            // of which follow the thread's culture; the invariant culture makes "12.50" parse and
            // print with a dot whatever the machine's locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            var settings = new SettingsService();
            // Both arguments are required: a missing one throws before any setting is stored, and
            // a port that is not a number fails in int.Parse. The validator accepts every value,
            // so the "set" command can later store anything.
            settings.AddSetting(new Setting(SettingType.IPAddress, "Terminal IP address", args[0], DataType.String, value => true, false, false, false));
            settings.AddSetting(new Setting(SettingType.Port, "Terminal port", int.Parse(args[1]), DataType.Integer, value => true, false, false, false));
            IEFT eft = new EFTVelnemex(new EAManagementSwitch(settings));
            // Progress lines share standard output with the results; the plug-in's Logger writes
            // to standard error.
            eft.ProgressUpdate += message => Console.WriteLine("progress: " + message);

            // Commands run one after another in the background, so that cancel, which runs at
            // once, can be typed while a transaction waits on the terminal.
            Task queue = Task.CompletedTask;
            string line;
            // ReadLine gives null when input ends, for example when a piped file runs out, and
            // that ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so repeated spaces make no empty words. A blank line
                // gives zero words and is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "cancel")
                {
                    // Cancel gets an already completed predecessor, so it runs at once instead of
                    // waiting behind the queue. The loop still waits for it before reading the
                    // next line. The queue is left as it is, so a waiting transaction goes on and
                    // reports its own outcome.
                    await RunAsync(Task.CompletedTask, () => eft.CancelAsync());
                }
                else
                {
                    // Each command waits for the one before it. RunAsync never lets an exception
                    // out, so a failed command does not stop the ones queued after it.
                    queue = RunAsync(queue, () => RunCommandAsync(eft, settings, words));
                }
            }
            // Without this, the process could exit while queued commands are still running.
            await queue;
        }

        /// <summary>
        /// Awaits the predecessor outside the try block. That is harmless, because every
        /// predecessor is itself a RunAsync task or a completed task. Any failure becomes one
        /// "error" line. EFTArgumentException derives from EFTException, so it takes the first
        /// catch and shows its error code. Types other than the two EFT and EA exceptions show
        /// their type name.
        /// </summary>
        private static async Task RunAsync(Task previous, Func<Task> command)
        {
            await previous;
            try
            {
                await command();
            }
            catch (EFTException e)
            {
                Console.WriteLine("error " + e.ErrorCode + ": " + e.Message);
            }
            catch (EAException e)
            {
                Console.WriteLine("error " + e.ErrorCode + ": " + e.Message);
            }
            catch (Exception e)
            {
                Console.WriteLine("error " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Missing words, for example "purchase 10", throw IndexOutOfRangeException, and bad
        /// numbers throw FormatException; RunAsync reports both.
        /// </summary>
        private static async Task RunCommandAsync(IEFT eft, SettingsService settings, string[] words)
        {
            switch (words[0])
            {
                case "purchase":
                    var amounts = Amounts(words[1], words[2]);
                    // "purchase 100.00 NOK 20" gives total 100.00, currency NOK and cashback 20.
                    // Without a fourth word the cashback is 0.
                    amounts.CashbackAmount = words.Length > 3 ? decimal.Parse(words[3]) : 0m;
                    Print(await eft.PurchaseAsync(new PurchaseRequest() { TransactionId = NextTransactionId(), AmountBreakdown = amounts }));
                    break;
                case "refund":
                case "deposit":
                    // Refund and deposit send the same request and differ only in tender type.
                    var tenderType = words[0] == "deposit" ? TenderType.Deposit : TenderType.Card;
                    Print(await eft.RefundAsync(new RefundRequest() { TransactionId = NextTransactionId(), AmountBreakdown = Amounts(words[1], words[2]), TenderType = tenderType }));
                    break;
                case "void":
                    // The amounts are sent only when both total and currency follow the reference.
                    // "void R1 50" has three words, so the breakdown is null.
                    var voidAmounts = words.Length > 3 ? Amounts(words[2], words[3]) : null;
                    Print(await eft.VoidAsync(new VoidRequest() { TransactionId = NextTransactionId(), EFTTransactionId = words[1], AmountBreakdown = voidAmounts }));
                    break;
                case "last":
                    // With no reference, the empty string is passed, the same as the interface's
                    // default.
                    Print(await eft.GetTransactionAsync(words.Length > 1 ? words[1] : ""));
                    break;
                case "raw":
                    Console.WriteLine(await eft.GetLastRawTransactionDataAsync());
                    break;
                case "batch":
                    await eft.SendBatch();
                    Console.WriteLine("batch sent");
                    break;
                case "start":
                    Console.WriteLine("session start: " + await eft.StartSessionAsync(words[1]));
                    break;
                case "finish":
                    Console.WriteLine("session finish: " + await eft.FinishSessionAsync());
                    break;
                case "set":
                    // Enum.Parse is case-sensitive, so the name must be written like "Port", and
                    // an unknown name throws. The value is stored as text even for Port; the echo
                    // reads back what is now stored.
                    var settingType = Enum.Parse<SettingType>(words[1]);
                    settings.SetValue(settingType, words[2]);
                    Console.WriteLine(words[1] + " = " + settings.GetValueString(settingType));
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        private static AmountBreakdown Amounts(string total, string currency)
        {
            // Currency text the service does not know gives CurrencyCode.Unknown rather than an
            // error.
            return new AmountBreakdown() { TotalAmount = decimal.Parse(total), CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(currency) };
        }

        private static string NextTransactionId()
        {
            // Pre-increment, so the first id is "POS-1", then "POS-2", and so on.
            return "POS-" + ++transactionNumber;
        }

        /// <summary>
        /// Null text fields print as empty strings. A missing breakdown or receipt is skipped, and
        /// receipts print customer copy first, then merchant copy.
        /// </summary>
        private static void Print(TransactionResponse response)
        {
            Console.WriteLine(response.AuthorizationStatus + " " + response.ResultCode + ": " + response.EftMessage);
            Console.WriteLine("reference " + response.EFTTransactionId + ", " + response.TransactionType + ", " + response.TenderType);
            var amounts = response.AmountBreakdown;
            if (amounts != null)
            {
                Console.WriteLine($"total {amounts.TotalAmount:0.00} cashback {amounts.CashbackAmount:0.00} tip {amounts.TipAmount:0.00} surcharge {amounts.SurchargeAmount:0.00} tax {amounts.TaxAmount:0.00} {amounts.CurrencyCode}");
            }
            Console.WriteLine("card " + response.CardIssuer + " " + response.MaskedCardNumber + ", " + response.VerificationMethod);
            foreach (var receipt in new[] { response.CustomerReceipt, response.MerchantReceipt })
            {
                if (receipt != null)
                {
                    Console.WriteLine("--- " + receipt.Type + " receipt" + (receipt.Mandatory ? ", must be printed" : ""));
                    foreach (var receiptLine in receipt.Lines)
                    {
                        Console.WriteLine(receiptLine.Line);
                    }
                }
            }
        }
    }
}
