/*
 * Abstract base for payment terminal drivers, holding configuration, per-transaction input and
 * processor response as protected fields behind the IClosedEFT properties. A caller sets the
 * configuration properties, calls initialize, then for each transaction sets the input properties
 * and calls one operation. The subclass reads the inputs, talks to its device and writes the
 * response fields, which callers see through get-only properties. resetTrans clears transaction
 * and response state between transactions but keeps configuration, while the operations themselves
 * are left abstract.
 */
namespace ClosedEFT
{
    public abstract class EFTBase : IClosedEFT
    {
        #region Constants
        /// <summary>
        /// Account types as stored in accountType. Credit is 0, so a reset or never-set accountType
        /// reads as credit.
        /// </summary>
        public const int ACCTYPE_CREDIT = 0;
        public const int ACCTYPE_DEBITCHECKING = 2;
        public const int ACCTYPE_DEBITSAVINGS = 3;

        /// <summary>
        /// Industry types steer driver behaviour such as tip prompting and the card-present
        /// indicator. DEFAULT stays in the field only until the IndustryType setter is first used.
        /// </summary>
        public const int INDUSTRYTYPE_DEFAULT = 0;
        public const int INDUSTRYTYPE_RESTAURANT = 1;
        public const int INDUSTRYTYPE_RETAIL = 2;
        public const int INDUSTRYTYPE_HOTEL = 3;
        public const int INDUSTRYTYPE_MOTO = 4;
        public const int INDUSTRYTYPE_ECOMMERCE = 5;
        #endregion

        #region Variables
        /// <summary>
        /// Set by the subclass's initialize. Nothing in this class clears it, including resetTrans.
        /// </summary>
        protected bool initialized = false;

        /// <summary>
        /// Raised by the subclass when the device reports it can take a command, and lowered once a
        /// command is sent.
        /// </summary>
        protected bool isTerminalReady = false;

        // configuration variables
        protected int processorType = 0;
        protected int industryType = 0;
        protected string merchantID;
        protected string terminalID;
        protected string processorHost;
        protected string devicePort;

        // transaction variables
        protected int transID = 0;
        protected int invoiceID = 0;
        /// <summary>
        /// Amounts are whole integers. The driver in this program formats them as hundredths, so
        /// 1250 goes out as "12.50".
        /// </summary>
        protected int baseAmount = 0;
        protected int tipAmount = 0;
        protected int expiryDate = 0;
        protected string trackData;
        protected string accountNumber;
        protected int accountType = 0;
        protected string authCode;

        // response variables
        protected string appTransID;
        protected string traceNumber;
        protected string referenceNumber;
        /// <summary>
        /// Filled by the driver as packed integers, with yyyymmdd in transDate and hhmmss in
        /// transTime.
        /// </summary>
        protected int transDate = 0;
        protected int transTime = 0;
        protected string responseCode;
        protected string responseText;
        #endregion

        #region Properties
        public int ProcessorType
        {
            set { processorType = value; }
            get { return processorType; }
        }
        /// <summary>
        /// The setter maps DEFAULT to RESTAURANT, so writing 0 reads back as 1 and no stored value
        /// is DEFAULT after a set.
        /// </summary>
        public int IndustryType
        {
            set
            {
                industryType = value;

                if (industryType == INDUSTRYTYPE_DEFAULT)
                    industryType = INDUSTRYTYPE_RESTAURANT;
            }
            get { return industryType; }
        }
        public string MerchantID
        {
            set { merchantID = value; }
            get { return merchantID; }
        }
        public string TerminalID
        {
            set { terminalID = value; }
            get { return terminalID; }
        }
        public string ProcessorHost
        {
            set { processorHost = value; }
            get { return processorHost; }
        }
        public string DevicePort
        {
            set { devicePort = value; }
            get { return devicePort; }
        }


        public int TransID
        {
            set { transID = value; }
            get { return transID; }
        }
        public int InvoiceID
        {
            set { invoiceID = value; }
            get { return invoiceID; }
        }
        public int BaseAmount
        {
            set { baseAmount = value; }
            get { return baseAmount; }
        }
        public int TipAmount
        {
            set { tipAmount = value; }
            get { return tipAmount; }
        }
        public int AccountType
        {
            set { accountType = value; }
            get { return accountType; }
        }
        public string AccountNumber
        {
            set { accountNumber = value; }
            get { return accountNumber; }
        }
        public int ExpiryDate
        {
            set { expiryDate = value; }
            get { return expiryDate; }
        }
        public string TrackData
        {
            set { trackData = value; }
            get { return trackData; }
        }
        public string AuthCode
        {
            set { authCode = value; }
            get { return authCode; }
        }
        public string TraceNumber
        {
            set { traceNumber = value; }
            get { return traceNumber; }
        }
        /// <summary>
        /// The properties from here down to ResponseText have no setters, so only the driver writes
        /// these results and callers only read them.
        /// </summary>
        public string ReferenceNumber
        {
            get { return referenceNumber; }
        }
        public int TransDate
        {
            get { return transDate; }
        }
        public int TransTime
        {
            get { return transTime; }
        }
        public string ResponseCode
        {
            get { return responseCode; }
        }
        public string ResponseText
        {
            get { return responseText; }
        }
        /// <summary>
        /// Settable so a caller can hand back the processor's order id, together with TraceNumber,
        /// for a later completion or void.
        /// </summary>
        public string AppTransID
        {
            set { appTransID = value; }
            get { return appTransID; }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Strings are reset to "" rather than null, and numbers to 0; configuration fields and the
        /// initialized and isTerminalReady flags are left as they are. An accountType of 0
        /// afterwards means credit.
        /// </summary>
        public void resetTrans()
        {
            transID = 0;
            invoiceID = 0;
            baseAmount = 0;
            tipAmount = 0;
            expiryDate = 0;
            trackData = "";
            accountType = 0;
            accountNumber = "";
            authCode = "";
            traceNumber = "";
            appTransID = "";
            referenceNumber = "";
            transDate = 0;
            transTime = 0;
            responseCode = "";
            responseText = "";
        }
        #endregion

        #region Abstract
        /// <summary>
        /// Each bool operation returns true only on success. Error or processor text is left in
        /// ResponseCode and ResponseText for the caller to read.
        /// </summary>
        public abstract bool initialize();
        public abstract void shutdown();
        public abstract bool sale();
        public abstract bool refund();
        public abstract bool inquire();
        public abstract bool batch();
        public abstract bool auth();
        public abstract bool finalizeTrans();
        public abstract bool voidTrans();
        #endregion
    }
}
