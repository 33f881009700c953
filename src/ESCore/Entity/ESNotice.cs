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

		/// <summary>Marks the notice stored after a committed write; its Id becomes the key a later update finds it by.</summary>
		internal override void __n517a53d11601961337305597()
		{
			ExistsInDB = true;
			OrigId = Id;
		}
	}
    public class ESNoticeList : BOList<ESNotice>
    {
	}
}
