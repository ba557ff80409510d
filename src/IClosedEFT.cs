/*
 * Contract a point-of-sale caller uses to run a payment terminal: settable configuration and
 * transaction properties, lifecycle calls (initialize, shutdown, resetTrans), one bool-returning
 * method per operation, and get-only response properties that the implementation fills. EFTBase
 * implements it and leaves the operations to a concrete driver.
 */
namespace ClosedEFT
{
    public interface IClosedEFT
    {
        bool initialize();
        void shutdown();
        void resetTrans();
        bool sale();
        bool refund();
        bool inquire();
        bool batch();
        bool auth();
        bool finalizeTrans();
        bool voidTrans();

        int ProcessorType { get; set; }
        int IndustryType { get; set; }
        string DevicePort { get; set; }
        string MerchantID { get; set; }
        string TerminalID { get; set; }
        string ProcessorHost { get; set; }
        int TransID { get; set; }
        int InvoiceID { get; set; }
        int BaseAmount { get; set; }
        int TipAmount { get; set; }
        int ExpiryDate { get; set; }
        string TrackData { get; set; }
        int AccountType { get; set; }
        string AccountNumber { get; set; }
        string AuthCode { get; set; }
        string TraceNumber { get; set; }
        string AppTransID { get; set; }
        string ReferenceNumber { get; }
        int TransDate { get; }
        int TransTime { get; }
        string ResponseCode { get; }
        string ResponseText { get; }
    }
}
