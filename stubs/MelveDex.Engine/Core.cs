// Stand-in for the MelveDex engine (the host that loads the plug-in): its logging, currency and receipt services.
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.EFT;
using System;

namespace MelveDex.Engine.Core
{
    public enum LoggingLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
    }

    public static class Logger
    {
        /// <summary>
        /// Writes the line to standard error, so standard output stays the POS's own.
        /// </summary>
        public static void Log(LoggingLevel level, string message)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// Takes an ISO 4217 numeric code such as "578" or an alphabetic one such as "NOK".
        /// Any other text gives Unknown.
        /// </summary>
        public CurrencyCode GetCurrencyCode(string code)
        {
            CurrencyCode currencyCode;
            if (Enum.TryParse(code, true, out currencyCode) && Enum.IsDefined(currencyCode))
            {
                return currencyCode;
            }
            return CurrencyCode.Unknown;
        }
    }

    public static class ReceiptService
    {
        /// <summary>
        /// The customer copy must be printed when the transaction is approved.
        /// </summary>
        public static bool CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse response)
        {
            return response.AuthorizationStatus == AuthorizationStatus.Approved;
        }

        /// <summary>
        /// The merchant copy must be printed when the cardholder signs.
        /// </summary>
        public static bool CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse response)
        {
            return response.VerificationMethod == EFTVerificationMethod.Signature
                || response.VerificationMethod == EFTVerificationMethod.Offline_PIN_AndSignature
                || response.VerificationMethod == EFTVerificationMethod.Online_PIN_AndSignature;
        }
    }
}
