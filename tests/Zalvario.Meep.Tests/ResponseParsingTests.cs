/*
 * Checks, without a database, how provider responses become payment status objects. The return
 * file JSON is read in each of its shapes, and provider method names and ids map to a
 * PaymentMethod and a virtual card status. Record ids are taken from external ids, the first
 * exception supplies the message, and only a finalized upload counts as successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalvario.Meep.Connector.Avid;
using GetPaymentsResponse = Zalvario.Meep.Connector.Avid.Http.GetPaymentsResponse;
using Zalvario.Meep.Connector.Nvoicepay;
using Zalvario.Meep.Connector.Nvoicepay.Http;

namespace Zalvario.Meep.Tests
{
    public class ResponseParsingTests
    {
        /// <summary>
        /// Payment1's date carries a time part, which is expected to be dropped, and a fractional
        /// amount; Payment2 has a date only and a whole amount.
        /// </summary>
        private const string Payment1 = "{\"ReferenceNumber\":\"CHK1\",\"PaymentID\":\"P1\",\"PaymentDate\":\"2026-03-04T10:11:12\",\"PaymentAmount\":12.5,\"PaymentMethod\":\"MasterCard\"}";
        private const string Payment2 = "{\"ReferenceNumber\":\"CHK2\",\"PaymentID\":\"P2\",\"PaymentDate\":\"2026-03-05\",\"PaymentAmount\":7,\"PaymentMethod\":\"International\"}";

        /// <summary>
        /// Wraps the given JSON under PaymentsResponse, where GetPayments reads it, and
        /// materializes the result into a list.
        /// </summary>
        private static List<NvoicepayPaymentStatus> Parse(string paymentsResponse)
        {
            return NvoicepayPaymentStatus.GetPayments(JObject.Parse("{\"PaymentsResponse\":" + paymentsResponse + "}")).ToList();
        }

        [Fact]
        public void NvoicepayReadsEachReturnFileShape()
        {
            var custom = Parse("{\"CustomReturnFile\":{\"Payments\":[" + Payment1 + "," + Payment2 + "]}}");
            Assert.Equal(new[] { "CHK1", "CHK2" }, custom.Select(p => p.CheckNumber));
            Assert.Equal(new DateTime(2026, 3, 4), custom[0].PaymentDate);
            Assert.Equal(12.5m, custom[0].PaymentAmount);
            Assert.Equal("P1", custom[0].RemotePaymentId);

            // In the standard shape, a string element in the Payment array is skipped. A single
            // object instead of an array gives one payment, and a return file with no Payments
            // throws with a fixed message.
            var standard = Parse("{\"ReturnFile\":{\"Payments\":{\"Payment\":[" + Payment1 + ",\"x\"," + Payment2 + "]}}}");
            Assert.Equal(new[] { "P1", "P2" }, standard.Select(p => p.RemotePaymentId));

            var single = Parse("{\"ReturnFile\":{\"Payments\":{\"Payment\":" + Payment2 + "}}}");
            Assert.Equal("CHK2", Assert.Single(single).CheckNumber);

            Assert.Equal("Unexpected response received", Assert.Throws<Exception>(() => Parse("{\"ReturnFile\":{}}")).Message);
        }

        [Theory]
        [InlineData("PrintCheck", PaymentMethod.Check, 0)]
        [InlineData("MasterCard", PaymentMethod.VirtualCard, 1)]
        [InlineData("ACH", PaymentMethod.Ach, 0)]
        [InlineData("International", PaymentMethod.IwirePos, 0)]
        [InlineData("IWIRE", PaymentMethod.Iwire, 0)]
        [InlineData("ach", PaymentMethod.Unspecified, 0)]
        public void NvoicepayMapsPaymentMethods(string method, PaymentMethod expected, int vcardStatus)
        {
            // Method names match case-sensitively, so lower-case ach maps to Unspecified. Only
            // MasterCard gives virtual card status 1.
            var payment = Parse("{\"ReturnFile\":{\"Payments\":{\"Payment\":" + Payment1.Replace("MasterCard", method) + "}}}").Single();
            Assert.Equal(expected, payment.PaymentMethod);
            Assert.Equal(vcardStatus, payment.VcardStatus);
        }

        /// <summary>
        /// Builds a status from one response item with a fixed id, date and amount. A null external
        /// id leaves the id list null instead of empty.
        /// </summary>
        private static AvidPaymentStatus AvidStatus(string externalId, int methodId = 2, params GetPaymentsResponse.Exception[] exceptions)
        {
            return new AvidPaymentStatus(new GetPaymentsResponse.Item
            {
                PaymentId = 77,
                Date = new DateTime(2026, 1, 2, 3, 4, 5),
                Amount = 10m,
                PaymentMethod = new GetPaymentsResponse.PaymentMethod { Id = methodId },
                ExternalPaymentIds = externalId == null ? null : new List<GetPaymentsResponse.ExternalPaymentId> { new GetPaymentsResponse.ExternalPaymentId { Value = externalId } },
                Exceptions = exceptions.ToList()
            });
        }

        [Fact]
        public void AvidTakesTheRecordIdFromTheExternalId()
        {
            // A bare number, or a prefix and dash followed by a number, both give the record id
            // 42. A non-numeric tail or no external id gives 0.
            Assert.Equal(42, AvidStatus("42").PaymentRcdId);
            Assert.Equal(42, AvidStatus("TWO-42").PaymentRcdId);
            Assert.Equal(0, AvidStatus("TWO-x").PaymentRcdId);
            Assert.Equal(0, AvidStatus(null).PaymentRcdId);
        }

        [Theory]
        [InlineData(1, PaymentMethod.Unknown, 0)]
        [InlineData(2, PaymentMethod.Check, 0)]
        [InlineData(3, PaymentMethod.VCC, 1)]
        [InlineData(4, PaymentMethod.ePayment, 0)]
        [InlineData(5, PaymentMethod.Check, 0)]
        [InlineData(6, PaymentMethod.ePayment, 0)]
        public void AvidMapsPaymentMethods(int id, PaymentMethod expected, int vcardStatus)
        {
            // Ids 2 and 5 both map to Check, ids 4 and 6 to ePayment, and only id 3 gives virtual
            // card status 1.
            Assert.Equal(expected, AvidStatus("1", id).PaymentMethod);
            Assert.Equal(vcardStatus, AvidStatus("1", id).VcardStatus);
        }

        [Fact]
        public void AvidReportsOnlyTheFirstException()
        {
            // An unmapped method id, 9 here, is expected to throw ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => AvidStatus("1", 9).PaymentMethod);
            // With no exceptions, the message and error code default to "" and 0. With two, only
            // the first one's description and reason code are reported.
            var none = AvidStatus("1");
            Assert.Equal(("", 0), (none.Message, none.ErrorCode));
            var two = AvidStatus("1", 2,
                new GetPaymentsResponse.Exception { ReasonCode = new GetPaymentsResponse.ReasonCode { ReasonCodeId = 5, Description = "first" } },
                new GetPaymentsResponse.Exception { ReasonCode = new GetPaymentsResponse.ReasonCode { ReasonCodeId = 6, Description = "second" } });
            Assert.Equal(("first", 5), (two.Message, two.ErrorCode));
        }

        [Fact]
        public void OnlyAFinalizedUploadSucceeds()
        {
            // Any status other than Finalized fails, and the message names the status that came
            // back.
            Assert.True(new UploadBatchResponse { Status = "Finalized" }.IsSuccessful(out string ok));
            Assert.Equal("", ok);
            Assert.False(new UploadBatchResponse { Status = "Draft" }.IsSuccessful(out string message));
            Assert.Equal("Unexpected status returned Draft", message);
        }
    }
}
