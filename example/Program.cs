/*
 * Runs one terminal session from the command line on the card given: it configures the connection,
 * initializes, then does sale and void as transaction 1, auth and finalize as 2, and refund as 3,
 * then closes the batch and shuts down. Fill is called before each group of jobs, and Show prints
 * the result and response fields after every call.
 */
using System;

namespace ClosedEFT.Example
{
    /// <summary>
    /// Plays the point-of-sale caller: one session running each job once on the card given.
    /// Usage: Example.exe CARDNUMBER EXPIRY(YYMM) AMOUNT(cents)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any other count prints the usage line and exits with 2 before anything is
            // configured.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe CARDNUMBER EXPIRY(YYMM) AMOUNT(cents)");
                return 2;
            }

            IClosedEFT eft = new MonerisESelectEFT();
            eft.MerchantID = "store1";
            eft.TerminalID = "token1";
            eft.DevicePort = "COM1";
            eft.ProcessorHost = "localhost";
            eft.IndustryType = EFTBase.INDUSTRYTYPE_RETAIL;
            Show("initialize", eft.initialize(), eft);

            Fill(eft, args, 1);
            Show("sale", eft.sale(), eft);
            // There is no Fill between sale and voidTrans, so the void runs on the transaction
            // fields that sale left.
            Show("voidTrans", eft.voidTrans(), eft);

            Fill(eft, args, 2);
            Show("auth", eft.auth(), eft);
            Show("finalizeTrans", eft.finalizeTrans(), eft);

            Fill(eft, args, 3);
            Show("refund", eft.refund(), eft);

            Show("batch", eft.batch(), eft);
            eft.shutdown();
            Console.WriteLine("shutdown");
            return 0;
        }

        private static void Fill(IClosedEFT eft, string[] args, int transID)
        {
            eft.resetTrans();
            eft.TransID = transID;
            eft.AccountNumber = args[0];
            // Convert.ToInt32 throws on text that is not a number, which ends the run; an expiry
            // of "3012" becomes 3012.
            eft.ExpiryDate = Convert.ToInt32(args[1]);
            eft.BaseAmount = Convert.ToInt32(args[2]);
        }

        private static void Show(string call, bool result, IClosedEFT eft)
        {
            Console.WriteLine(call + ": " + result + " [" + eft.ResponseCode + "] " + eft.ResponseText);
            Console.WriteLine("    AuthCode=" + eft.AuthCode + " TraceNumber=" + eft.TraceNumber
                + " AppTransID=" + eft.AppTransID + " AccountNumber=" + eft.AccountNumber
                + " BaseAmount=" + eft.BaseAmount);
        }
    }
}
