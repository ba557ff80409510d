/*
 * Drives a payment terminal through the Nst Terminal object as a concrete EFTBase. initialize
 * creates and configures the Terminal once from the configuration fields, runs a key exchange and
 * waits for its receipt. Each operation polls until the terminal's ready callback has raised
 * isTerminalReady, clears the flag, issues one library command with a receipt callback, and blocks
 * in getResponse on responseEvent. The callbacks write responseResult and the inherited response
 * and transaction fields before signalling the event, so the shared fields are only complete once
 * the wait returns. Amounts move between integer hundredths and decimal strings through
 * parseAmount and formatAmount.
 */
using System;
using System.Linq;
using System.Text;
using Nst;
using System.Threading;
using System.Windows.Forms;

namespace ClosedEFT
{
    /// <summary>
    /// Drives one terminal through the Nst library. Each operation waits for the ready flag, sends
    /// one command, then blocks on responseEvent until a receipt callback fills the response fields.
    /// </summary>
    public class MonerisESelectEFT : EFTBase
    {
        /// <summary>
        /// Null before initialize and after a successful shutdown. Any use while it is null throws
        /// inside the caller's try block, and the message ends up in responseText.
        /// </summary>
        private Terminal terminal;
        /// <summary>
        /// Starts unsignalled. Every receipt callback calls Set, and getResponse is the one waiter.
        /// </summary>
        private AutoResetEvent responseEvent = new AutoResetEvent(false);
        /// <summary>
        /// Written by a receipt callback just before it signals, and read by getResponse only after
        /// the wait succeeds.
        /// </summary>
        private bool responseResult = false;

        public override bool initialize()
        {
            try
            {
                // The Terminal is built only once, so a repeat call while it exists skips all
                // setup and returns the current initialized value.
                if (terminal == null)
                {
                    // The ready handler passed in is the one place that raises isTerminalReady.
                    terminal = new Terminal(Language.en, new TerminalReadyHandler(terminal_Ready));

                    terminal.SpedCommPort = this.DevicePort;
                    terminal.Host = this.processorHost;
                    terminal.StoreId = this.merchantID;
                    // StoreId comes from MerchantID and ApiToken from TerminalID. These values are
                    // read only here, so a later change needs shutdown and a new initialize to
                    // take effect.
                    terminal.ApiToken = this.terminalID;
                    terminal.CommandTimeout = 30;
                    terminal.PromptTimeout = 3;
                    // Tip entry is switched on only for the restaurant industry. Because the
                    // IndustryType setter turns DEFAULT into RESTAURANT, setting DEFAULT also
                    // turns tips on.
                    terminal.Tip = (industryType == INDUSTRYTYPE_RESTAURANT);
                    terminal.TipType = TipType.V01;
                    terminal.Initialize();
                    Thread.Sleep(1000);
                    terminal.KeyExchange(new ReceiptReadyHandler(receipt_Ready_Initialization));

                    // The key exchange receipt goes to receipt_Ready_Initialization, and the wait
                    // here lasts up to 2 × 30 = 60 seconds.
                    initialized = getResponse();

                    if (initialized)
                    {
                        // Readiness only changes the message. The method still returns true when
                        // initialization succeeded but the terminal never became ready.
                        if (checkTerminalReady())
                            responseText += " & Ready";
                        else
                            responseText += " BUT NOT Ready";
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves initialized at its earlier value, which is false on a first
                // attempt.
                responseText = "initialize:" + e.Message;
            }

            return initialized;
        }

        public override void shutdown()
        {
            try
            {
                if (terminal != null)
                    terminal.Close();
                // Reached only if Close did not throw, so the next initialize builds a fresh
                // Terminal. The initialized and isTerminalReady flags are not cleared here.
                terminal = null;
            }
            catch (Exception e)
            {
                responseText = "shutdown:" + e.Message;
            }
        }

        private Boolean getResponse()
        {
            bool result = false;
            try
            {
                // The wait lasts twice CommandTimeout seconds, so 30 gives 60 seconds. On timeout
                // the result is false and responseCode keeps whatever it held before.
                if (responseEvent.WaitOne(new TimeSpan(0, 0, terminal.CommandTimeout * 2), false))//wait for autoreset event.
                    result = responseResult;
                else
                    responseText = "Timed Out";

                // Drops a signal that came just after the wait timed out; checkTerminalReady drops
                // a later one before the next command is sent.
                responseEvent.Reset();//re-block autoResetEvent
            }
            catch (Exception e)
            {
                responseText = "getResponse:" + e.Message;
            }

            return result;
        }

        /// <summary>
        /// Used on receipt amount strings to turn them back into integer hundredths.
        /// </summary>
        private int parseAmount(string number)
        {
            int result = 0;

            try
            {
                // Adds 0.5 before truncating to round to the nearest cent: "12.345" gives 1235.
                // The terminal's text has a decimal point whatever the culture; unparsable or null
                // text yields 0.
                result = (int)(Convert.ToDouble(number, System.Globalization.CultureInfo.InvariantCulture) * 100 + 0.5);
            }
            catch (Exception)
            {

            }

            return result;
        }

        /// <summary>
        /// Turns hundredths back into a decimal string, so 1235 becomes "12.35", always with a
        /// point.
        /// </summary>
        private string formatAmount(int number)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", number / 100.0);
        }
        /// <summary>
        /// Pads to at least two digits, so 7 gives "07" and 123 stays "123".
        /// </summary>
        private string formatNumber2(int number)
        {
            return string.Format("{0:00}", number);
        }

        /// <summary>
        /// Account type codes as the receipt reports them. parseAccountType compares them with
        /// ordinal string equality.
        /// </summary>
        public string MON_ACCOUNTTYPE_DEBITCHEQUING = "1";
        public string MON_ACCOUNTTYPE_DEBITSAVINGS = "2";
        public string MON_ACCOUNTTYPE_CREDIT = "4";

        public string MON_ECOM_PRESENT = "00"; // default = Chip card reading device and PINpad are connected to the POS and ECRIndPresent=00.
        public string MON_ECOM_NOTPRESENT = "27";
        /// <summary>
        /// Returns the not-present code only for the MOTO and ECOMMERCE industries, and the present
        /// code for every other value.
        /// </summary>
        private string getRequestECom()
        {
            if ((industryType != INDUSTRYTYPE_MOTO) && (industryType != INDUSTRYTYPE_ECOMMERCE))
                return MON_ECOM_PRESENT;
            else
                return MON_ECOM_NOTPRESENT;
        }

        /// <summary>
        /// Collapses "" (what resetTrans leaves) to null, so an unset field reaches the library as
        /// null rather than as an empty string.
        /// </summary>
        private string getRequestString(string str)
        {
            if ((str == null) || str.Equals(""))
                return null;
            return str;
        }

        private string getRequestAccountNumber()
        {
            return getRequestString(accountNumber);
        }
        /// <summary>
        /// Splits the integer into two two-digit halves: 325 gives "03" + "25" = "0325", and 1225
        /// gives "1225". A value of 0 means no expiry date was given and yields null.
        /// </summary>
        private string getRequestExpiryDate()
        {
            if (expiryDate != 0)
                return formatNumber2(expiryDate / 100) + formatNumber2(expiryDate % 100);
            else
                return null;
        }
        private string getRequestTrackData()
        {
            return getRequestString(trackData);
        }

        /// <summary>
        /// Polls every 500 ms, stopping once the counter passes 2 × CommandTimeout. With 30 that is
        /// 61 polls, about 30.5 seconds, after which it returns false.
        /// </summary>
        private bool checkTerminalReady()
        {
            bool result = false;

            int timeout = 0;

            try
            {
                while (!isTerminalReady)
                {
                    // Services the calling thread's Windows message queue between polls so the
                    // wait loop does not block it entirely.
                    Application.DoEvents();//clear event queue
                    System.Threading.Thread.Sleep(500);
                    if (++timeout > (terminal.CommandTimeout * 2))
                        break;
                }
                // A receipt that came after an earlier wait timed out must not satisfy the next one.
                responseEvent.Reset();
                result = isTerminalReady;
            }
            catch (Exception e)
            {
                responseText = "checkTerminalReady:" + e.Message;
            }

            return result;
        }

        public override bool auth()
        {
            bool result = false;

            try
            {
                if (checkTerminalReady())
                {
                    // Lowering the flag before the command makes the next operation wait for a
                    // fresh ready signal from the terminal.
                    isTerminalReady = false;
                    // The pre-authorization sends only baseAmount, a new date-prefixed order id
                    // and the invoice number as text. Any null card fields go to the library as
                    // null.
                    terminal.CreditPreauth(formatOrderID(transID), formatAmount(baseAmount),
                        getRequestAccountNumber(), getRequestExpiryDate(), getRequestTrackData(),
                        Convert.ToString(invoiceID), getRequestECom(), null,
                        new ReceiptReadyHandler(receipt_Ready_Transaction));

                    result = getResponse();                    
                }
            }
            catch (Exception e)
            {
                responseText = "auth:" + e.Message;
            }
            return result;
        }

        public override bool finalizeTrans()
        {
            bool result = false;

            try
            {
                if (checkTerminalReady())
                {
                    isTerminalReady = false;
                    // The completion refers back to the pre-authorization through appTransID and
                    // traceNumber, which receipt_Ready_Transaction stored on approval, and sends
                    // only baseAmount.
                    terminal.CreditPreauthCompletion(appTransID, traceNumber, formatAmount(baseAmount),
                        getRequestAccountNumber(), getRequestExpiryDate(), getRequestTrackData(),
                        getRequestECom(), null,
                        new ReceiptReadyHandler(receipt_Ready_Transaction));

                    result = getResponse();                    
                }
            }
            catch (Exception e)
            {
                responseText = "finalizeTrans:" + e.Message;
            }
            return result;
        }

        public override bool voidTrans()
        {
            bool result = false;

            try
            {
                if (checkTerminalReady())
                {
                    isTerminalReady = false;
                    // The correction sends base plus tip, so 1000 + 200 goes out as "12.00". It
                    // identifies the original through appTransID and traceNumber.
                    terminal.PurchaseCorrection(appTransID, traceNumber, formatAmount(baseAmount + tipAmount),
                        getRequestAccountNumber(), getRequestExpiryDate(), getRequestTrackData(),
                        getRequestECom(), null,
                        new ReceiptReadyHandler(receipt_Ready_Transaction));

                    result = getResponse();                    
                }
            }
            catch (Exception e)
            {
                responseText = "voidTrans:" + e.Message;
            }
            return result;
        }

        public override bool sale()
        {
            bool result = false;

            try
            {
                if (checkTerminalReady())
                {
                    isTerminalReady = false;
                    // Only baseAmount is sent. On approval the receipt callback splits the
                    // returned total into tipAmount and baseAmount.
                    terminal.Purchase(formatOrderID(transID), formatAmount(baseAmount),
                        getRequestAccountNumber(), getRequestExpiryDate(), getRequestTrackData(),
                        Convert.ToString(invoiceID), getRequestECom(), null,
                        new ReceiptReadyHandler(receipt_Ready_Transaction));

                    result = getResponse();                    
                }
            }
            catch (Exception e)
            {
                responseText = "sale:" + e.Message;
            }

            return result;
        }

        /// <summary>
        /// Not supported by this driver. It always returns false and leaves every response field
        /// untouched.
        /// </summary>
        public override bool inquire()
        {
            //Not Applicable
            return false;
        }

        public override bool refund()
        {
            bool result = false;
            try
            {
                if (checkTerminalReady())
                {
                    isTerminalReady = false;
                    // A refund that is not tied to an earlier transaction, sent under a newly
                    // formatted order id.
                    terminal.IndRefund(formatOrderID(transID), formatAmount(baseAmount),
                       getRequestAccountNumber(), getRequestExpiryDate(), getRequestTrackData(),
                        Convert.ToString(invoiceID), getRequestECom(), null,
                        new ReceiptReadyHandler(receipt_Ready_Transaction));

                    result = getResponse();
                }
            }
            catch (Exception e)
            {
                responseText = "refund:" + e.Message;
            }

            return result;
        }

        public override bool batch()
        {
            bool result = false;

            try
            {
                if (checkTerminalReady())
                {
                    // Unlike the other commands, isTerminalReady is not lowered first. The receipt
                    // goes to the batch-close handler.
                    terminal.BatchClose(new ReceiptReadyHandler(receipt_Ready_BatchClose));

                    result = getResponse();                    
                }
            }
            catch (Exception e)
            {
                responseText = "batch:" + e.Message;
            }

            return result;
        }


        #region Event Handlers
        /// <summary>
        /// Called by the Terminal when it can take a command. This is the only place
        /// isTerminalReady becomes true.
        /// </summary>
        private void terminal_Ready()
        {
            isTerminalReady = true;
        }

        private void receipt_Ready_Initialization(TerminalReceipt receipt)
        {
            // responseCode is written only on failure, so after a successful initialization it
            // keeps its previous value.
            responseResult = (receipt.ErrorCode == TerminalException.ErrorCodes.Success);

            if (!responseResult)
            {
                responseCode = Convert.ToString(receipt.ErrorCode);
                responseText = TerminalException.GetErrorMessage(receipt.ErrorCode);
            }
            else
            {
                responseText = "Initialized!";
            }
            // Releases the wait in getResponse. Every handler ends this way once its fields are
            // written.
            responseEvent.Set();
        }

        private void receipt_Ready_BatchClose(TerminalReceipt receipt)
        {
            // A library error sets the error fields. Otherwise the gateway's own close status is
            // checked next.
            responseResult = (receipt.ErrorCode == TerminalException.ErrorCodes.Success);

            if (!responseResult)// error during batch process
            {
                responseCode = Convert.ToString(receipt.ErrorCode);
                responseText = TerminalException.GetErrorMessage(receipt.ErrorCode);
            }
            else
            {
                // Only the exact string "true" counts as a closed batch, so any other text is
                // treated as a failure.
                responseResult = (receipt.GetBatchCloseStatus() == "true");
                responseCode = receipt.ResponseCode;
                responseText = receipt.Message;

                if (!responseResult)
                {
                    responseText = "Gateway had a problem closing batch.";
                }
                else
                {
                    // This section creates one string with the amounts for each card type
                    StringBuilder strReport = new StringBuilder();
                    strReport.Append("Batch closed successfully.");
                    // Builds one block per card type, with each label right-aligned to 22
                    // characters and a tab before the value.
                    foreach (string cardType in receipt.GetCardTypes())
                    {
                        strReport.Append(cardType + ": \r\n");
                        strReport.Append("Purchase Count:\t".PadLeft(22) + receipt.GetPurchaseCount(cardType) + "\r\n");
                        strReport.Append("Purchase Amount:\t".PadLeft(22) + receipt.GetPurchaseAmount(cardType) + "\r\n\r\n");
                        strReport.Append("Refund Count:\t".PadLeft(22) + receipt.GetRefundCount(cardType) + "\r\n");
                        strReport.Append("Refund Amount:\t".PadLeft(22) + receipt.GetRefundAmount(cardType) + "\r\n\r\n");
                        strReport.Append("Correction Count:\t".PadLeft(22) + receipt.GetCorrectionCount(cardType) + "\r\n");
                        strReport.Append("Correction Amount:\t".PadLeft(22) + receipt.GetCorrectionAmount(cardType) + "\r\n");
                    }
                    responseText = strReport.ToString();
                }
            }
            responseEvent.Set();
        }

        private void receipt_Ready_Transaction(TerminalReceipt receipt)
        {
            responseResult = (receipt.ErrorCode == TerminalException.ErrorCodes.Success);

            if (!responseResult)
            {
                responseCode = Convert.ToString(receipt.ErrorCode);
                responseText = TerminalException.GetErrorMessage(receipt.ErrorCode);

                // On a library error the request fields are overwritten: the account number
                // becomes sixteen zeros, the type becomes debit checking (2) and the auth code is
                // cleared, while the amounts, ids and reference come from the receipt.
                accountNumber = "0000000000000000";
                accountType = parseAccountType(MON_ACCOUNTTYPE_DEBITCHEQUING);
                authCode = "";
                tipAmount = parseAmount(receipt.TipAmount);
                // The receipt amount includes the tip, so Amount "12.00" with TipAmount "2.00"
                // gives tip 200 and base 1000.
                baseAmount = parseAmount(receipt.Amount) - tipAmount;
                traceNumber = receipt.TransactionNo;
                appTransID = receipt.OrderId;
                referenceNumber = receipt.RefNum;
                DateTime start = DateTime.Now;
                // The date and time come from the local clock, packed as yyyymmdd and hhmmss, so
                // 9:05:07 gives 90507.
                transDate = start.Year * 10000 + start.Month * 100 + start.Day;
                transTime = start.Hour * 10000 + start.Minute * 100 + start.Second;
                // Appended after the library's error message, with nothing in between.
                responseText += receipt.IsoCode + " TRANSACTION NOT COMPLETED " + receipt.ResponseCode + " English";
            }
            else
            {
                String strReceipt =
                    "Account Type:\t".PadLeft(20) + receipt.AccountType + "\r\n" +
                    "Amount:\t".PadLeft(20) + receipt.Amount + "\r\n" +
                    "Api Token:\t".PadLeft(20) + "********" + "\r\n" +
                    "Auth Code:\t".PadLeft(20) + receipt.AuthCode + "\r\n" +
                    "Card Type:\t".PadLeft(20) + receipt.CardType + "\r\n" +
                    "Completed:\t".PadLeft(20) + receipt.Completed + "\r\n" +
                    "Ecom Ind:\t".PadLeft(20) + receipt.Ecom + "\r\n" +
                    "Error Code:\t".PadLeft(20) + (int)receipt.ErrorCode + "\r\n" +
                    "Error Msg:\t".PadLeft(20) + receipt.ErrorMessage + "\r\n" +
                    "Iso Code:\t".PadLeft(20) + receipt.IsoCode + "\r\n" +
                    "Language:\t".PadLeft(20) + receipt.Lang + "\r\n" +
                    "Order Id:\t".PadLeft(20) + receipt.OrderId + "\r\n" +
                    "Pan:\t".PadLeft(20) + receipt.Pan + "\r\n" +
                    "Receipt Id:\t".PadLeft(20) + receipt.ReceiptId + "\r\n" +
                    "Ref Num:\t".PadLeft(20) + receipt.RefNum + "\r\n" +
                    "Response Code:\t".PadLeft(20) + receipt.ResponseCode + "\r\n" +
                    "Store Id:\t".PadLeft(20) + receipt.StoreId + "\r\n" +
                    "Terminal Id:\t".PadLeft(20) + receipt.TerminalId + "\r\n" +
                    "Transaction No:\t".PadLeft(20) + receipt.TransactionNo + "\r\n" +
                    "Transaction Date:\t".PadLeft(20) + receipt.TransDate + "\r\n" +
                    "Transaction Time:\t".PadLeft(20) + receipt.TransTime + "\r\n" +
                    "Transaction Type:\t".PadLeft(20) + receipt.TransType + "\r\n";


                // Approval is decided by the numeric response code, where any value below 50
                // approves. This replaces the error-code result set above.
                responseResult = (Convert.ToInt32(receipt.ResponseCode) < 50);
                responseCode = receipt.ResponseCode;
                // An unknown or null type maps to 0, which is credit, and so takes the masking
                // path below.
                accountType = parseAccountType(receipt.AccountType);
                accountNumber = receipt.Pan;
                // Short card numbers are padded to 16 characters. For ACCTYPE_CREDIT (credit, or
                // any unmapped type) the last four digits are kept and X's go just before them:
                // "1234567890123" becomes "123456789XXX0123". Other types are padded with X on the
                // right.
                if (accountNumber.Length < 16)
                {
                    if (accountType == ACCTYPE_CREDIT)
                    {
                        int end = (accountNumber.Length < 4) ? (accountNumber.Length / 2) : 4;
                        int middle = accountNumber.Length - 4;
                        accountNumber = accountNumber.Substring(0, middle) + "".PadRight(16 - accountNumber.Length, 'X') + accountNumber.Substring(middle, end);
                    }
                    else
                    {
                        accountNumber = accountNumber.PadRight(16, 'X');
                    }
                }
                // Reads digits at fixed offsets and skips the separator positions, so a date
                // shaped yyyy-mm-dd becomes yyyymmdd and a time shaped hh:mm:ss becomes hhmmss.
                transDate = (Convert.ToInt32(receipt.TransDate.Substring(0, 4)) * 10000) + (Convert.ToInt32(receipt.TransDate.Substring(5, 2)) * 100) + Convert.ToInt32(receipt.TransDate.Substring(8, 2));
                transTime = (Convert.ToInt32(receipt.TransTime.Substring(0, 2)) * 10000) + (Convert.ToInt32(receipt.TransTime.Substring(3, 2)) * 100) + Convert.ToInt32(receipt.TransTime.Substring(6, 2));

                String lang = receipt.Lang;
                String str = null;
                // A decline clears authCode but keeps the request's amounts, traceNumber and
                // appTransID. Only the account fields, date and time come from the receipt.
                if (!responseResult)
                {
                    authCode = "";
                    // A language other than English or French leaves str null, which concatenates
                    // as nothing, giving the IsoCode, then the ResponseCode, a space and the
                    // language.
                    if (lang.Equals("English"))
                        str = " TRANSACTION NOT APPROVED ";
                    if (lang.Equals("French"))
                        str = " OPERATION REFUSEE ";
                    responseText = receipt.IsoCode + str + receipt.ResponseCode + " " + lang;
                }
                else
                {
                    // Only an approval stores the auth code, tip and base split, trace number,
                    // order id and reference number for a later completion or correction.
                    authCode = receipt.AuthCode;
                    tipAmount = parseAmount(receipt.TipAmount);
                    baseAmount = parseAmount(receipt.Amount) - tipAmount;
                    traceNumber = receipt.TransactionNo;
                    appTransID = receipt.OrderId;
                    referenceNumber = receipt.RefNum;
                    if (lang.Equals("English"))
                        str = " APPROVED - THANK YOU ";
                    if (receipt.Lang.Equals("French"))
                        str = " APPROUVEE - MERCI ";
                    responseText = receipt.IsoCode + str + receipt.ResponseCode + " " + lang;
                }
            }
            responseEvent.Set();
        }
        #endregion


        /// <summary>
        /// Maps the processor's account type to an account type constant.
        /// </summary>
        /// <param name="accountType"></param>
        /// <returns></returns>
        public int parseAccountType(String accountType)
        {
            int result = 0;

            if (accountType != null)
            {
                if (accountType.Equals(MON_ACCOUNTTYPE_DEBITCHEQUING))
                {
                    result = ACCTYPE_DEBITCHECKING;
                }
                else if (accountType.Equals(MON_ACCOUNTTYPE_DEBITSAVINGS))
                {
                    result = ACCTYPE_DEBITSAVINGS;
                }
                else if (accountType.Equals(MON_ACCOUNTTYPE_CREDIT))
                {
                    result = ACCTYPE_CREDIT;
                }
            }

            return result;
        }
        /// <summary>
        /// Builds the order id as the month and day, a dot, then transId, so transId 57 gives
        /// "MMDD.57". Before 04:00 local time the previous day's month and day are used, so orders
        /// made past midnight keep the prior day's prefix.
        /// </summary>
        private string formatOrderID(int transId)
        {
            string result = Convert.ToString(transId);

            bool bMaxLength = true;
            if (bMaxLength)
            {
                DateTime tCurrTime = DateTime.Now;
                if (tCurrTime.Hour < 4)//still current day orders
                {
                    tCurrTime = tCurrTime.AddDays(-1);
                }
                string month = formatNumber2(tCurrTime.Month);
                string day = formatNumber2(tCurrTime.Day);
                result = month + day + "." + result;
            }

            bool bMerchID = false;
            if (bMerchID)
            {
                result = merchantID + "." + result;
            }
            return result;
        }
    }
}
