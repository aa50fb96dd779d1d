namespace Setup_psIMAlert_1_0_Std_x64_ENU
{
    /// <summary>
    /// One SIP-enabled directory user, as found by the CActiveDirectory mailbox and member lookups.
    /// </summary>
    public class CRecipient
    {
        public string strDN;
        public string strAccount;
        public string strDisplayName;
        public string strSipAddress;

        public CRecipient(string strDN, string strAccount, string strDisplayName, string strSipAddress)
        {
            this.strDN = strDN;
            this.strAccount = strAccount;
            this.strDisplayName = strDisplayName;
            this.strSipAddress = strSipAddress;
        }
    }
}
