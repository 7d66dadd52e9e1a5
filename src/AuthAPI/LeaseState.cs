namespace Brimeto.AuthAPI
{
    /// <summary>What the licence check gave for a product: its status and whether it may be used.</summary>
    public class LeaseState
    {
        internal LeaseState(ApplicationGUIStatus status, string reason)
        {
            Status = status;
            Reason = reason;
        }

        public ApplicationGUIStatus Status { get; }

        /// <summary>True for a free app, a trial and a licence; false while checking and for any refusal.</summary>
        public bool MayUse => Status == ApplicationGUIStatus.FreeApp || Status == ApplicationGUIStatus.Trial || Status == ApplicationGUIStatus.Licensed;

        /// <summary>Why the lease was refused, for the log; null when there is none.</summary>
        internal string Reason { get; }

        public override string ToString() => Status.ToString();
    }
}
