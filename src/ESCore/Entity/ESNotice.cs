using System;
using System.Web;
using ObraVan;
namespace ESCore.Entity
{
    /**
	 * 公告Model类信息
	 */
    [Serializable]
    public class ESNotice : BOItem
	{
		public string Id;
		internal string OrigId;
		public int AppId;
		public string RcId;
		public string RtId;
		public string Title;
		public string Content;
		/// <summary>
		/// Days a notice stays valid. A value of -1 marks it expired.
		/// </summary>
		public int ValidDates;
		public CESEnum_NoticeType NoticeType;
        public DateTime CreTime;
		public string DB;
	}
    public class ESNoticeList : BOList<ESNotice>
    {
	}
}
