using Zalvario.Meep.Connector.Avid.Http;

namespace Zalvario.Meep.Connector.Avid {
  /// <summary>
  /// Describes the status of a Batch Payment Combined request
  /// </summary>
  class AvidBatchStatus {
    public AvidBatchStatus() {
      
    }

    /// <summary>
    /// Private and never assigned in this class, so nothing outside can read or set it.
    /// </summary>
    BatchPaymentsCombinedResponses Response { get; set; }
  } //AvidBatchStatus class

}
