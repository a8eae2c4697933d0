using System.Collections.Generic;
using Xunit;
using Zalvario.Meep.Connector.Avid;
using NvoicepayBatch = Zalvario.Meep.Connector.Nvoicepay.Batch;
using NvoicepayPayment = Zalvario.Meep.Connector.Nvoicepay.Payment;
using NvoicepayPaymentDetail = Zalvario.Meep.Connector.Nvoicepay.PaymentDetail;

namespace Zalvario.Meep.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// A valid payment with one applied document; each flag false leaves that address's five
        /// fields unset.
        /// </summary>
        private static NvoicepayPayment NvoicepayPayment(bool withPrimary = true, bool withRemit = true)
        {
            var payment = new NvoicepayPayment
            {
                VendorId = "V1", VendorName = "Vendor", Amount = 10m,
                PaymentDetails = new List<NvoicepayPaymentDetail> { new NvoicepayPaymentDetail() }
            };
            if (withPrimary)
            {
                payment.CorpAddressLine1 = "1 Main"; payment.CorpAddressCity = "City"; payment.CorpAddressState = "ST";
                payment.CorpAddressPostalCode = "11111"; payment.CorpCountryCode = "US";
            }
            if (withRemit)
            {
                payment.RemitAddressLine1 = "2 Remit"; payment.RemitAddressCity = "City"; payment.RemitAddressState = "ST";
                payment.RemitAddressPostalCode = "22222"; payment.RemitCountryCode = "US";
            }
            return payment;
        }

        private static NvoicepayBatch NvoicepayBatch(params NvoicepayPayment[] payments)
        {
            return new NvoicepayBatch { LocationName = "Payer", AddressLine1 = "1 Co", City = "City", State = "ST", PostalCode = "33333", Payments = payments };
        }

        [Fact]
        public void NvoicepayPaymentChecksPrimaryAndRemitToAddressesApart()
        {
            var messages = new List<string>();
            // An empty list afterwards shows a valid batch adds no messages, so the list can be
            // reused below without clearing.
            Assert.True(NvoicepayBatch(NvoicepayPayment()).Validate(messages));
            Assert.Empty(messages);

            Assert.False(NvoicepayPayment(withRemit: false).Validate(messages));
            Assert.Equal(5, messages.Count);
            Assert.All(messages, m => Assert.Contains("remit-to address", m));

            messages.Clear();
            Assert.False(NvoicepayPayment(withPrimary: false).Validate(messages));
            Assert.Equal(5, messages.Count);
            Assert.All(messages, m => Assert.Contains("primary address", m));
        }

        [Fact]
        public void NvoicepayBatchReportsCompanyAndPaymentProblemsTogether()
        {
            var negative = NvoicepayPayment();
            negative.Amount = -1m;
            var noDocuments = NvoicepayPayment();
            noDocuments.PaymentDetails = new List<NvoicepayPaymentDetail>();
            var batch = NvoicepayBatch(negative, noDocuments);
            batch.LocationName = "";
            batch.PostalCode = " ";

            // Validate appends to the list rather than replacing it, so the existing entry stays
            // first.
            var messages = new List<string> { "earlier" };
            Assert.False(batch.Validate(messages));
            // Batch problems come before payment problems and payments in their array order; a
            // postal code of one space counts as missing. Both payments use vendor id V1 from the
            // helper.
            Assert.Equal(new[]
            {
                "earlier",
                "Payer Name is missing (Name in the Company Address Setup window)",
                "Company address Zip Code is missing (from the Company Address Setup window)",
                "Vendor V1: Negative payments cannot be processed",
                "Vendor V1: there must be at least one applied document",
            }, messages);
        }

        /// <summary>
        /// A valid payee with one invoice; it sets no country codes, and the first assertion below
        /// expects that to validate.
        /// </summary>
        private static AvidOutPayment AvidPayment(decimal amount = 10m)
        {
            return new AvidOutPayment
            {
                PayeeId = "V2", PayeeName = "Payee", Amount = amount,
                CorpAddressLine1 = "1 Main", CorpAddressCity = "City", CorpAddressState = "ST", CorpAddressPostalCode = "11111",
                RemitAddressLine1 = "2 Remit", RemitAddressCity = "City", RemitAddressState = "ST", RemitAddressPostalCode = "22222",
                Invoices = new List<AvidOutInvoice> { new AvidOutInvoice() }
            };
        }

        [Fact]
        public void AvidBatchNeedsABankAndPayableAmounts()
        {
            var batch = new AvidOutBatch { PayerName = "Payer", AddressLine1 = "1 Co", City = "City", State = "ST", PostalCode = "33333", BankName = "Bank", Payments = new[] { AvidPayment() } };
            var messages = new List<string>();
            // A bank name alone satisfies the bank check.
            Assert.True(batch.Validate(messages));

            batch.BankName = "";
            batch.RoutingNumber = "123";
            Assert.False(batch.Validate(messages));
            // A routing number without an account number fails the bank check, and this is the
            // only message.
            Assert.Equal("Bank ID or Routing and Account Number from the Checkbook EFT window are required", Assert.Single(messages));

            // With routing and account number both set, the bank check passes, so only the
            // payment's three problems are reported, in the order remit-to address, amount,
            // invoices.
            batch.AccountNumber = "456";
            var noRemit = AvidPayment(0m);
            noRemit.RemitAddressCity = "";
            noRemit.Invoices = new List<AvidOutInvoice>();
            batch.Payments = new[] { noRemit };
            messages.Clear();
            Assert.False(batch.Validate(messages));
            Assert.Equal(new[]
            {
                "Vendor V2: remit-to address City is missing",
                "Vendor V2: $0 payments cannot be processed",
                "Vendor V2: there must be at least one applied document",
            }, messages);
        }
    }
}
