using System;
using System.Globalization;
using Nst;
using Xunit;

namespace ClosedEFT.Tests
{
    /// <summary>
    /// Each job as a point-of-sale caller runs it through IClosedEFT, with the stand-in terminal
    /// of stubs/Nst behind MonerisESelectEFT.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// This is matched with Assert.Contains, so only this piece of ResponseText, spaces
        /// included, has to appear.
        /// </summary>
        private const string Approved = " APPROVED - THANK YOU ";

        // Month and day of the business day, which runs until 04:00, then "." and TransID 7.
        private static string OrderID
        {
            // At 02:30 on the fifth of a month, AddHours(-4) gives 22:30 on the fourth, so the
            // order ID uses the fourth's month and day, followed by ".7".
            get { return DateTime.Now.AddHours(-4).ToString("MMdd") + ".7"; }
        }

        private static IClosedEFT Configure(string merchantID = "store-tests")
        {
            IClosedEFT eft = new MonerisESelectEFT();
            eft.MerchantID = merchantID;
            eft.TerminalID = "token";
            eft.DevicePort = "COM1";
            eft.ProcessorHost = "localhost";
            eft.IndustryType = EFTBase.INDUSTRYTYPE_RETAIL;
            return eft;
        }

        private static IClosedEFT Open(string merchantID = "store-tests")
        {
            IClosedEFT eft = Configure(merchantID);
            // Every test built on Open fails here if the session did not start.
            Assert.True(eft.initialize());
            return eft;
        }

        private static IClosedEFT Fill(IClosedEFT eft, string card = "4242424242424242")
        {
            eft.resetTrans();
            eft.TransID = 7;
            eft.AccountNumber = card;
            eft.ExpiryDate = 3012;
            eft.BaseAmount = 1250;
            return eft;
        }

        [Fact]
        public void Initialize_StartsSessionAndWaitsForReady()
        {
            IClosedEFT eft = Configure();

            Assert.True(eft.initialize());
            Assert.Equal("Initialized! & Ready", eft.ResponseText);
        }

        [Fact]
        public void Initialize_WithoutMerchantID_FailsWithTheTerminalsError()
        {
            IClosedEFT eft = Configure("");

            Assert.False(eft.initialize());
            Assert.Equal(TerminalException.GetErrorMessage(TerminalException.ErrorCodes.KeyExchangeRefused), eft.ResponseText);
        }

        [Fact]
        public void Sale_ApprovedSendsOrderIDAndDollarsAndReadsResultBack()
        {
            IClosedEFT eft = Fill(Open());

            Assert.True(eft.sale());
            Assert.True(Convert.ToInt32(eft.ResponseCode) < 50);
            Assert.Contains(Approved, eft.ResponseText);
            Assert.NotEqual("", eft.AuthCode);
            Assert.NotEqual("", eft.TraceNumber);
            Assert.Equal(OrderID, eft.AppTransID);
            // Sent as "12.50" and read back from the receipt's amount.
            Assert.Equal(1250, eft.BaseAmount);
            Assert.Equal("4242424242424242", eft.AccountNumber);
            Assert.Equal(EFTBase.ACCTYPE_CREDIT, eft.AccountType);
            // TransDate is today's date as an int in yyyyMMdd form.
            Assert.Equal(Convert.ToInt32(DateTime.Now.ToString("yyyyMMdd")), eft.TransDate);
        }

        [Fact]
        public void Sale_UnderACommaDecimalCulture_KeepsTheAmount()
        {
            IClosedEFT eft = Fill(Open());
            CultureInfo culture = CultureInfo.CurrentCulture;
            // fr-FR writes and reads decimals with a comma, so any amount conversion that follows
            // the current culture rather than a fixed one shows up here as a changed BaseAmount.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                Assert.True(eft.sale());
                Assert.Equal(1250, eft.BaseAmount);
            }
            finally
            {
                // Restored in finally so that later tests on this thread do not run under fr-FR
                // when an assert throws.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Sale_DeclinedFromResponseCode50()
        {
            IClosedEFT eft = Fill(Open(), "4242424242424241");

            Assert.False(eft.sale());
            Assert.Equal("50", eft.ResponseCode);
            Assert.Equal("", eft.AuthCode);
            Assert.Contains(" TRANSACTION NOT APPROVED 50 English", eft.ResponseText);
        }

        [Fact]
        public void Sale_WithNoCard_AnswersWithTheErrorReceipt()
        {
            IClosedEFT eft = Fill(Open(), "");
            // With an empty card number and expiry 0 the sale fails, yet the expected values show
            // that AccountNumber and AccountType are still filled, the number as sixteen zeros.
            eft.ExpiryDate = 0;

            Assert.False(eft.sale());
            Assert.Contains(" TRANSACTION NOT COMPLETED ", eft.ResponseText);
            Assert.Equal("0000000000000000", eft.AccountNumber);
            Assert.Equal(EFTBase.ACCTYPE_DEBITCHECKING, eft.AccountType);
        }

        [Theory]
        [InlineData("4222222222222", "422222222XXX2222", EFTBase.ACCTYPE_CREDIT)]
        [InlineData("6011000000001", "6011000000001XXX", EFTBase.ACCTYPE_DEBITCHECKING)]
        public void Sale_ShortCardNumberIsPaddedTo16(string card, string shown, int accountType)
        {
            IClosedEFT eft = Fill(Open(), card);

            Assert.True(eft.sale());
            Assert.Equal(shown, eft.AccountNumber);
            Assert.Equal(accountType, eft.AccountType);
        }

        [Fact]
        public void Refund_IsApproved()
        {
            IClosedEFT eft = Fill(Open());

            Assert.True(eft.refund());
            Assert.Contains(Approved, eft.ResponseText);
            Assert.Equal(OrderID, eft.AppTransID);
        }

        [Fact]
        public void Auth_IsApproved()
        {
            IClosedEFT eft = Fill(Open());

            Assert.True(eft.auth());
            Assert.NotEqual("", eft.AuthCode);
            Assert.Equal(OrderID, eft.AppTransID);
        }

        [Fact]
        public void FinalizeTrans_CompletesThePreauthorization()
        {
            IClosedEFT eft = Fill(Open());
            Assert.True(eft.auth());

            Assert.True(eft.finalizeTrans());
            Assert.Contains(Approved, eft.ResponseText);
        }

        [Fact]
        public void VoidTrans_CorrectsTheSale()
        {
            IClosedEFT eft = Fill(Open());
            // As with completions, the correction is approved only if the batch holds the matching
            // Purchase.
            Assert.True(eft.sale());

            Assert.True(eft.voidTrans());
            Assert.Contains(Approved, eft.ResponseText);
        }

        [Fact]
        public void Batch_ReportsCountsAndAmountsPerCardType()
        {
            IClosedEFT eft = Fill(Open(Guid.NewGuid().ToString()));
            Assert.True(eft.sale());
            Assert.True(eft.voidTrans());
            Assert.True(Fill(eft, "5454545454545454").refund());

            Assert.True(eft.batch());
            // Splitting on the two card-type headers leaves the text before V, then V's block,
            // then M's block, so three parts means each header appears exactly once.
            string[] cardTypes = eft.ResponseText.Split(new[] { "V: \r\n", "M: \r\n" }, StringSplitOptions.None);
            Assert.Equal(3, cardTypes.Length);
            Assert.Contains("Purchase Count:\t1\r\n", cardTypes[1]);
            Assert.Contains("Purchase Amount:\t12.50\r\n", cardTypes[1]);
            Assert.Contains("Refund Count:\t0\r\n", cardTypes[1]);
            Assert.Contains("Correction Count:\t1\r\n", cardTypes[1]);
            Assert.Contains("Purchase Count:\t0\r\n", cardTypes[2]);
            Assert.Contains("Refund Count:\t1\r\n", cardTypes[2]);
            Assert.Contains("Correction Count:\t0\r\n", cardTypes[2]);
        }

        [Fact]
        public void Shutdown_EndsTheSession()
        {
            IClosedEFT eft = Fill(Open());
            eft.shutdown();

            Assert.False(eft.sale());
            // The next initialize opens a new session.
            Assert.True(eft.initialize());
            Assert.Equal("Initialized! & Ready", eft.ResponseText);
        }

        [Fact]
        public void ResetTrans_ClearsTransactionButKeepsConfiguration()
        {
            IClosedEFT eft = Fill(Open());
            Assert.True(eft.sale());

            eft.resetTrans();

            Assert.Equal(0, eft.BaseAmount);
            Assert.Equal("", eft.AccountNumber);
            Assert.Equal("", eft.AuthCode);
            Assert.Equal("", eft.TraceNumber);
            Assert.Equal("", eft.ResponseText);
            Assert.Equal(0, eft.TransDate);
            Assert.Equal("store-tests", eft.MerchantID);
        }
    }
}
