namespace ESCore3
{
    public partial class cBORepo
    {
        /// <summary>The channel a reminder of a query goes by (cESQry.DefaultNotice): an instant message, a mail or an SMS.</summary>
        public enum CESEnum_RmdNoticeType { news, email, sms }
    }
}
