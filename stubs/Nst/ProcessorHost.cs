// STAND-IN: not the processor's host. Decides each transaction that the stand-in terminal sends
// and keeps one open batch per store id, for as long as the process runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nst
{
    internal static class ProcessorHost
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, List<TerminalReceipt>> openBatches = new Dictionary<string, List<TerminalReceipt>>();
        private static int lastTransactionNo = 0;

        /// <summary>
        /// Approves (response code under 50) or declines the transaction on the receipt, whose Pan
        /// is set, and fills the host's fields; approved ones join the store's open batch.
        /// </summary>
        internal static void Decide(TerminalReceipt receipt, string transactionNo, string expiry)
        {
            lock (gate)
            {
                List<TerminalReceipt> batch = OpenBatch(receipt.StoreId);
                string original = (receipt.TransType == "CreditPreauthCompletion") ? "CreditPreauth"
                    : (receipt.TransType == "PurchaseCorrection") ? "Purchase" : null;
                bool matched = (original == null) || batch.Any(r => r.TransType == original
                    && r.OrderId == receipt.OrderId && r.TransactionNo == transactionNo);

                string pan = receipt.Pan;
                receipt.CardType = pan.StartsWith("4") ? "V" : pan.StartsWith("5") ? "M" : pan.StartsWith("3") ? "AX" : "P";
                receipt.AccountType = (receipt.CardType == "P") ? "1" : "4";
                receipt.ResponseCode = !Luhn(pan) ? "50"
                    : string.CompareOrdinal(expiry, DateTime.Now.ToString("yyMM")) < 0 ? "51"
                    : !matched ? "52" : "00";
                bool approved = receipt.ResponseCode == "00";
                receipt.IsoCode = approved ? "00" : "05";
                receipt.Message = approved ? "APPROVED" : "DECLINED";
                receipt.Completed = "true";

                int number = ++lastTransactionNo;
                receipt.TransactionNo = Convert.ToString(number);
                receipt.RefNum = DateTime.Now.ToString("yyMMdd") + number.ToString("D6");
                receipt.ReceiptId = receipt.OrderId;
                if (approved)
                {
                    receipt.AuthCode = (number * 7919 % 1000000).ToString("D6");
                    batch.Add(receipt);
                }
            }
        }

        /// <summary>Hands the store's open batch to the receipt and opens a new one.</summary>
        internal static void CloseBatch(TerminalReceipt receipt)
        {
            lock (gate)
            {
                receipt.ClosedBatch = OpenBatch(receipt.StoreId);
                openBatches[receipt.StoreId] = new List<TerminalReceipt>();
                receipt.ResponseCode = "00";
                receipt.Message = "BATCH CLOSED";
                receipt.Completed = "true";
            }
        }

        private static List<TerminalReceipt> OpenBatch(string storeId)
        {
            List<TerminalReceipt> batch;
            if (!openBatches.TryGetValue(storeId, out batch))
                openBatches[storeId] = batch = new List<TerminalReceipt>();
            return batch;
        }

        private static bool Luhn(string pan)
        {
            int sum = 0;
            for (int i = 0; i < pan.Length; i++)
            {
                int digit = pan[pan.Length - 1 - i] - '0';
                if (digit < 0 || digit > 9)
                    return false;
                if (i % 2 == 1)
                    digit = (digit * 2 > 9) ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return pan.Length > 0 && sum % 10 == 0;
        }
    }
}
