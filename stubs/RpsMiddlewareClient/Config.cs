// Stand-in for the RPS middleware client library's configuration contract, which no package
// registry serves: only the members that RPSSharedServiceManager sets.
using System;

namespace RpsMiddlewareClient.DataContracts
{
    public class Config
    {
        public Guid MIDEnrollmentGUID { get; set; }
        public string OcpApimSubscriptionKey { get; set; }
        public string RpsMiddlewareURL { get; set; }
    }
}
