/*
 * Connection values read from configuration; the session service uses ExpireCheckIntervalSecs as
 * its timer period and the absolute value of RefreshPriorExpireThresholdSecs as its refresh lead
 * time.
 */
namespace BelviLix.Authentication.Models
{
    public struct AuthConnection
    {
        #region Properties 

        public string AuthorityURL { get; set; }


        public int TimeOutSecs { get; set; }


        public int ExpireCheckIntervalSecs { get; set; }


        public int RefreshPriorExpireThresholdSecs { get; set; }

        public string ScopeStringSeparator { get; set; }

        #endregion
    }


}
