/*
 * Enumerations of payment file statuses, batch actions, funding types, payment methods and card
 * statuses. FileStatus is stored as its integer value, counting up from Received = 1 to Cleared =
 * 15. Inserting or reordering a member changes the numbers of every member after it.
 */
namespace Zalvario.Meep
{
    /// <summary>
    /// Status of a payment file (MEEP_PaymentFile.MEEP_FileStatus). The first group is used by
    /// Corpay/Nvoicepay, the second by AvidXchange.
    /// </summary>
    public enum FileStatus
    {
        Received = 1,
        InProcess,
        ResponseProcessed,
        Released,
        Rejected,
        Canceled,
        Voided,
        VoidByProvider,
        Pending,
        Processing,
        Error,
        Completed,
        Invalid,
        Deleted,
        Cleared
    }

    public enum BatchAction
    {
        Release = 1,
        View,
        ViewLog,
        Cancel,
        DeleteFile,
        CreateNew,
        Resend,
        UpdateGpCheckNumbers
    }

    public enum FundingType
    {
        Individual = 1,
        Bulk,
        Accounting
    }

    public enum PaymentMethod
    {
        Unspecified = 0,
        Unknown,
        Check,
        VirtualCard,
        Ach,
        Iwire,
        IwirePos,
        VCC,
        ePayment
    }

    public enum VcardStatus
    {
        None = 0,
        Issued = 1
    }

    public enum RemoteVcardStatus
    {
        None = 0
    }
}
