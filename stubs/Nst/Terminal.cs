// STAND-IN: not the outside terminal library Nst. It plays, in-process, the PIN pad and the
// processor's host behind it, with only the members that src/MonerisESelectEFT.cs calls.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Nst
{
    public enum Language { en, fr }

    public enum TipType { V01 }

    public delegate void TerminalReadyHandler();

    public delegate void ReceiptReadyHandler(TerminalReceipt receipt);

    /// <summary>
    /// The PIN pad: reads the card from what the register sends, asks the host, answers with a
    /// receipt, then tells the register it is ready again.
    /// </summary>
    public class Terminal
    {
        // Track 2 ";PAN=YYMM...?" or track 1 "%BPAN^NAME^YYMM...?".
        private static readonly Regex trackPattern = new Regex(@"^(?:;(\d+)=|%B(\d+)\^[^^]*\^)(\d{4})");

        private readonly Language language;
        private readonly TerminalReadyHandler ready;
        private bool keyExchanged = false;

        public string SpedCommPort { get; set; }
        public string Host { get; set; }
        public string StoreId { get; set; }
        public string ApiToken { get; set; }
        public int CommandTimeout { get; set; }
        public int PromptTimeout { get; set; }
        public bool Tip { get; set; }
        public TipType TipType { get; set; }

        public Terminal(Language language, TerminalReadyHandler ready)
        {
            this.language = language;
            this.ready = ready;
        }

        public void Initialize()
        {
            ready();
        }

        public void KeyExchange(ReceiptReadyHandler handler)
        {
            keyExchanged = !string.IsNullOrEmpty(StoreId) && !string.IsNullOrEmpty(ApiToken);
            TerminalReceipt receipt = NewReceipt("KeyExchange", null, null, null);
            if (!keyExchanged)
                receipt.ErrorCode = TerminalException.ErrorCodes.KeyExchangeRefused;
            Answer(handler, receipt);
        }

        public void Purchase(string orderId, string amount, string pan, string expiry, string track,
            string custId, string ecom, string descriptor, ReceiptReadyHandler handler)
        {
            Transact("Purchase", orderId, null, amount, pan, expiry, track, ecom, handler);
        }

        public void IndRefund(string orderId, string amount, string pan, string expiry, string track,
            string custId, string ecom, string descriptor, ReceiptReadyHandler handler)
        {
            Transact("IndRefund", orderId, null, amount, pan, expiry, track, ecom, handler);
        }

        public void CreditPreauth(string orderId, string amount, string pan, string expiry, string track,
            string custId, string ecom, string descriptor, ReceiptReadyHandler handler)
        {
            Transact("CreditPreauth", orderId, null, amount, pan, expiry, track, ecom, handler);
        }

        public void CreditPreauthCompletion(string orderId, string transactionNo, string amount, string pan,
            string expiry, string track, string ecom, string descriptor, ReceiptReadyHandler handler)
        {
            Transact("CreditPreauthCompletion", orderId, transactionNo, amount, pan, expiry, track, ecom, handler);
        }

        public void PurchaseCorrection(string orderId, string transactionNo, string amount, string pan,
            string expiry, string track, string ecom, string descriptor, ReceiptReadyHandler handler)
        {
            Transact("PurchaseCorrection", orderId, transactionNo, amount, pan, expiry, track, ecom, handler);
        }

        public void BatchClose(ReceiptReadyHandler handler)
        {
            TerminalReceipt receipt = NewReceipt("BatchClose", null, null, null);
            if (!keyExchanged)
                receipt.ErrorCode = TerminalException.ErrorCodes.NotKeyExchanged;
            else
                ProcessorHost.CloseBatch(receipt);
            Answer(handler, receipt);
        }

        public void Close()
        {
            keyExchanged = false;
        }

        private void Transact(string transType, string orderId, string transactionNo, string amount,
            string pan, string expiry, string track, string ecom, ReceiptReadyHandler handler)
        {
            TerminalReceipt receipt = NewReceipt(transType, orderId, amount, ecom);
            Match swipe = trackPattern.Match(track ?? "");
            if (swipe.Success)
            {
                pan = pan ?? swipe.Groups[1].Value + swipe.Groups[2].Value;
                expiry = expiry ?? swipe.Groups[3].Value;
            }

            if (!keyExchanged)
                receipt.ErrorCode = TerminalException.ErrorCodes.NotKeyExchanged;
            else if (pan == null || expiry == null)
                receipt.ErrorCode = TerminalException.ErrorCodes.CardNotRead; // the prompt ran out
            else
            {
                receipt.Pan = pan;
                ProcessorHost.Decide(receipt, transactionNo, expiry);
            }
            Answer(handler, receipt);
        }

        private TerminalReceipt NewReceipt(string transType, string orderId, string amount, string ecom)
        {
            DateTime now = DateTime.Now;
            return new TerminalReceipt
            {
                TransType = transType,
                OrderId = orderId,
                // The pad reads the amount as dollars with a decimal point, and reports it so.
                Amount = Convert.ToDecimal(amount, CultureInfo.InvariantCulture).ToString("F2", CultureInfo.InvariantCulture),
                TipAmount = "0.00",
                Ecom = ecom,
                Lang = (language == Language.fr) ? "French" : "English",
                StoreId = StoreId,
                TerminalId = SpedCommPort,
                TransDate = now.ToString("yyyy-MM-dd"),
                TransTime = now.ToString("HH:mm:ss"),
                Completed = "false"
            };
        }

        // The register learns of the answer first; the pad is ready again even when that threw.
        private void Answer(ReceiptReadyHandler handler, TerminalReceipt receipt)
        {
            try
            {
                handler(receipt);
            }
            finally
            {
                ready();
            }
        }
    }
}
