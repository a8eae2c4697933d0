/*
 * Wraps one item of a GetPaymentsResponse and exposes its values in the connector's own terms.
 * Error text and code come from the first exception only, the provider's payment method is mapped
 * onto PaymentMethod, and the payment record id is recovered from the first external payment id.
 */
using System;
using Zalvario.Meep.Connector.Avid.Http;

namespace Zalvario.Meep.Connector.Avid
{
    class AvidPaymentStatus
    {
        private GetPaymentsResponse.Item Item { get; set; }
        public AvidPaymentStatus(GetPaymentsResponse.Item item)
        {
            Item = item;
        }

        public int AvidPaymentId => Item.PaymentId;
        /// <summary>
        /// When Exceptions is null or empty, Message is "" and ErrorCode is 0.
        /// </summary>
        public string Message => Item.Exceptions?.Count > 0 ? Item.Exceptions[0].ReasonCode.Description : "";
        public int ErrorCode => Item.Exceptions?.Count > 0 ? Item.Exceptions[0].ReasonCode.ReasonCodeId : 0;
        public decimal PaymentAmount => Item.Amount;
        public DateTime PaymentDate => Item.Date.Date;
        public int VcardStatus => PaymentMethod == PaymentMethod.VCC ? 1 : 0;

        public int PaymentRcdId
        {
            get
            {
                if (Item.ExternalPaymentIds?.Count > 0)
                {
                    // "TWO-42" splits to ["TWO","42"] and gives 42, while a bare "42" also gives
                    // 42. A non-numeric part, or no external id, gives 0.
                    var parts = Item.ExternalPaymentIds[0].Value.Split('-');
                    if (parts != null && parts.Length == 1 && int.TryParse(parts[0], out int pmtRcdId)) return pmtRcdId;
                    if (parts != null && parts.Length > 1 && int.TryParse(parts[1], out int pmtRcdId2)) return pmtRcdId2;
                }
                return 0;
            }
        }
        public PaymentMethod PaymentMethod
        {
            get
            {
                // Two provider codes map to Check and two to ePayment. Any id not listed throws
                // ArgumentOutOfRangeException.
                switch ((GetPaymentsResponse.AvidPaymentMethod)Item.PaymentMethod.Id)
                {
                    case GetPaymentsResponse.AvidPaymentMethod.Unknown: return PaymentMethod.Unknown;
                    case GetPaymentsResponse.AvidPaymentMethod.Check: return PaymentMethod.Check;
                    case GetPaymentsResponse.AvidPaymentMethod.VCC: return PaymentMethod.VCC;
                    case GetPaymentsResponse.AvidPaymentMethod.ePayment: return PaymentMethod.ePayment;
                    case GetPaymentsResponse.AvidPaymentMethod.AvidPayCheck: return PaymentMethod.Check;
                    case GetPaymentsResponse.AvidPaymentMethod.ePayment2: return PaymentMethod.ePayment;
                    default: throw new ArgumentOutOfRangeException();
                }

            }
        }
    }
}
