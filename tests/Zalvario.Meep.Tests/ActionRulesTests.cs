/*
 * Checks which batch actions each connector's payment processor allows in each file status, and
 * whether it asks for a prompt first. Each case builds a new processor. A status from the other
 * connector's set is expected to throw ArgumentOutOfRangeException instead of returning false.
 */
using Xunit;
using AvidProcessor = Zalvario.Meep.Connector.Avid.AvidPaymentProcessor;
using NvoicepayProcessor = Zalvario.Meep.Connector.Nvoicepay.NvoicepayPaymentProcessor;

namespace Zalvario.Meep.Tests
{
    public class ActionRulesTests
    {
        [Theory]
        [InlineData(FileStatus.Received, BatchAction.Release, true, false)]
        [InlineData(FileStatus.InProcess, BatchAction.ViewLog, true, true)]
        [InlineData(FileStatus.ResponseProcessed, BatchAction.Release, true, false)]
        [InlineData(FileStatus.Released, BatchAction.View, true, true)]
        [InlineData(FileStatus.Released, BatchAction.Cancel, true, false)]
        [InlineData(FileStatus.Rejected, BatchAction.Release, true, false)]
        [InlineData(FileStatus.Canceled, BatchAction.View, false, false)]
        [InlineData(FileStatus.VoidByProvider, BatchAction.ViewLog, true, false)]
        public void NvoicepayActionsFollowTheFileStatus(FileStatus status, BatchAction action, bool allowed, bool prompt)
        {
            // CanDoActionInStatus returns whether the action is allowed and sets withPrompt
            // through its out parameter, so both are checked. For example, a Released file may be
            // viewed only with a prompt, while a Canceled file may not be viewed at all.
            Assert.Equal(allowed, new NvoicepayProcessor().CanDoActionInStatus(action, status, out bool withPrompt));
            Assert.Equal(prompt, withPrompt);
        }

        [Theory]
        [InlineData(FileStatus.Pending, BatchAction.DeleteFile, true, false)]
        [InlineData(FileStatus.Processing, BatchAction.Resend, true, true)]
        [InlineData(FileStatus.Error, BatchAction.Resend, true, false)]
        [InlineData(FileStatus.Completed, BatchAction.UpdateGpCheckNumbers, true, false)]
        [InlineData(FileStatus.Invalid, BatchAction.CreateNew, true, false)]
        [InlineData(FileStatus.Deleted, BatchAction.CreateNew, false, false)]
        [InlineData(FileStatus.Voided, BatchAction.Resend, true, false)]
        public void AvidActionsFollowTheFileStatus(FileStatus status, BatchAction action, bool allowed, bool prompt)
        {
            Assert.Equal(allowed, new AvidProcessor().CanDoActionInStatus(action, status, out bool withPrompt));
            Assert.Equal(prompt, withPrompt);
        }

        [Fact]
        public void StatusesOfTheOtherConnectorAreRefused()
        {
            // Completed appears only in the second theory's statuses and Released only in the
            // first's. Each processor is therefore given a status from the other connector's table
            // and must throw.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => new NvoicepayProcessor().CanDoActionInStatus(BatchAction.View, FileStatus.Completed, out _));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => new AvidProcessor().CanDoActionInStatus(BatchAction.View, FileStatus.Released, out _));
        }
    }
}
