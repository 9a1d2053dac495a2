// Stand-in for the MelveDex engine (the host that loads the plug-in): the EFT contract, its requests,
// responses, receipts and errors.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.EFT
{
    public delegate void EFTProgressUpdate(string message);

    /// <summary>
    /// What the engine calls on a payment plug-in.
    /// </summary>
    public interface IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetTransactionAsync(string terminalReferenceID = "");
        Task<string> GetLastRawTransactionDataAsync();
        Task CancelAsync();
        Task SendBatch();
        Task<SessionResponse> StartSessionAsync(string clientReferenceId);
        Task<SessionResponse> FinishSessionAsync();
    }

    public enum AuthorizationStatus
    {
        Failed,
        Approved,
        MerchantApproved,
        Declined,
        ICCDeclined,
    }

    public enum EFTVerificationMethod
    {
        Unknown,
        None,
        Signature,
        OnlinePIN,
        OfflinePIN,
        Offline_PIN_AndSignature,
        Online_PIN_AndSignature,
    }

    public enum TenderType
    {
        Card,
        Voucher,
        Cash,
        Deposit,
    }

    public enum TransactionType
    {
        Unknown,
        Payment,
        Refund,
        Reversal,
    }

    public enum ResultCode
    {
        Successful,
        Declined,
    }

    public enum ReceiptType
    {
        Customer,
        Merchant,
    }

    public enum SessionResponse
    {
        Success,
    }

    public enum ParamName
    {
        AmountBreakdown,
        TotalAmount,
        CashbackAmount,
        TipAmount,
        CurrencyCode,
    }

    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TipAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }
    }

    public class BaseRequest
    {
        public AmountBreakdown AmountBreakdown { get; set; }
        public string TransactionId { get; set; }
    }

    public class PurchaseRequest : BaseRequest
    {
        public bool ManualEntry { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
        public TenderType TenderType { get; set; }
    }

    public class VoidRequest : BaseRequest
    {
        public string EFTTransactionId { get; set; }
    }

    public class ReceiptLine
    {
        public string Line { get; set; }
    }

    public class Receipt
    {
        public Receipt(ReceiptType type, bool mandatory)
        {
            this.Type = type;
            this.Mandatory = mandatory;
        }

        public ReceiptType Type { get; }
        public bool Mandatory { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
    }

    public class TransactionResponse
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public ResultCode ResultCode { get; set; }
        public string EftMessage { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TenderType TenderType { get; set; }
        public TransactionType TransactionType { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardIssuer { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }
    }

    public class EFTException : Exception
    {
        public enum EFTErrorCode
        {
            Unknown,
            Failed,
            InvalidArgument,
            NotSupported,
        }

        public EFTException(EFTErrorCode errorCode, string message) : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public EFTException(EFTErrorCode errorCode, string message, Exception innerException) : base(message, innerException)
        {
            this.ErrorCode = errorCode;
        }

        public EFTErrorCode ErrorCode { get; }
    }

    public class EFTArgumentException : EFTException
    {
        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message)
        {
            this.ParamName = paramName;
        }

        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string value, string message) : base(errorCode, message + ": " + value)
        {
            this.ParamName = paramName;
        }

        public ParamName ParamName { get; }
    }
}
