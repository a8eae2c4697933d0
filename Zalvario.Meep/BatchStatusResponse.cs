/*
 * Carries a batch's remote state and, for Ready, Voided and Invalid, the combined JSON that
 * HttpConnector.GetBatchResult fetched.
 */
using Newtonsoft.Json.Linq;

namespace Zalvario.Meep
{
	internal enum RemoteBatchStatus
	{
		Pending = 1,
		Ready,
		Invalid,
		Voided,
		NotFound
	}

	internal struct BatchStatusResponse
	{
		internal RemoteBatchStatus Status;

		internal JObject Result;

		internal string StringResponse;
	}
}
