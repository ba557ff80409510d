// STAND-IN: not the outside terminal library Nst. The receipt and error codes that the stand-in
// terminal answers with, with only the members that src/MonerisESelectEFT.cs reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Nst
{
    public class TerminalException : Exception
    {
        public enum ErrorCodes { Success, KeyExchangeRefused, NotKeyExchanged, CardNotRead }

        public static string GetErrorMessage(ErrorCodes code)
        {
            switch (code)
            {
                case ErrorCodes.Success: return "Success";
                case ErrorCodes.KeyExchangeRefused: return "Key exchange refused: store id and API token are needed";
                case ErrorCodes.NotKeyExchanged: return "No key exchange has been done";
                default: return "No card was read before the prompt ran out";
            }
        }
    }

    public class TerminalReceipt
    {
        public TerminalException.ErrorCodes ErrorCode = TerminalException.ErrorCodes.Success;
        public string ResponseCode, IsoCode, Message, AuthCode, AccountType, CardType, Pan, Amount,
            TipAmount, Ecom, Lang, OrderId, TransactionNo, RefNum, ReceiptId, StoreId, TerminalId,
            TransType, TransDate, TransTime, Completed;

        /// <summary>The approved transactions of the batch that a BatchClose closed.</summary>
        internal List<TerminalReceipt> ClosedBatch;

        public string ErrorMessage
        {
            get { return TerminalException.GetErrorMessage(ErrorCode); }
        }

        public string GetBatchCloseStatus()
        {
            return (ClosedBatch != null) ? "true" : "false";
        }

        public IEnumerable<string> GetCardTypes()
        {
            return Counted("Purchase", "CreditPreauthCompletion", "IndRefund", "PurchaseCorrection")
                .Select(r => r.CardType).Distinct();
        }

        public int GetPurchaseCount(string cardType) { return Of(cardType, "Purchase", "CreditPreauthCompletion").Count(); }
        public string GetPurchaseAmount(string cardType) { return Total(Of(cardType, "Purchase", "CreditPreauthCompletion")); }
        public int GetRefundCount(string cardType) { return Of(cardType, "IndRefund").Count(); }
        public string GetRefundAmount(string cardType) { return Total(Of(cardType, "IndRefund")); }
        public int GetCorrectionCount(string cardType) { return Of(cardType, "PurchaseCorrection").Count(); }
        public string GetCorrectionAmount(string cardType) { return Total(Of(cardType, "PurchaseCorrection")); }

        private IEnumerable<TerminalReceipt> Counted(params string[] transTypes)
        {
            return ClosedBatch.Where(r => transTypes.Contains(r.TransType));
        }

        private IEnumerable<TerminalReceipt> Of(string cardType, params string[] transTypes)
        {
            return Counted(transTypes).Where(r => r.CardType == cardType);
        }

        private static string Total(IEnumerable<TerminalReceipt> receipts)
        {
            return receipts.Sum(r => Convert.ToDecimal(r.Amount, CultureInfo.InvariantCulture)).ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
