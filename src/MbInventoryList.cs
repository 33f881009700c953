/*
 * Holds the settings of one list: its show type, the field ids used for title, icon and location,
 * the title position, the column count per row, the multi-field arrangement and whether a title is
 * included. It also carries that list's plain and advanced item collections, which are kept as
 * public fields next to the properties.
 */
using ObraVan;
using System.Collections.Generic;

public class MbInventoryList : BOItem {
	#region 属性
	private int FListId;
	public int ListId {
		get { return this.FListId; }
		set { this.FListId = value; }
	}

	private int FListId_0;
	public int ListId_0 {
		get { return this.FListId_0; }
		set { this.FListId_0 = value; }
	}

	private Enum_MbInventoryShowType FShowType;
	public Enum_MbInventoryShowType ShowType {
		get { return this.FShowType; }
		set { this.FShowType = value; }
	}

	private int FTitleFldId;
	public int TitleFldId {
		get { return this.FTitleFldId; }
		set { this.FTitleFldId = value; }
	}

	private int FIconFldId;
	public int IconFldId {
		get { return this.FIconFldId; }
		set { this.FIconFldId = value; }
	}

	private int FLocFldId;
	public int LocFldId {
		get { return this.FLocFldId; }
		set { this.FLocFldId = value; }
	}

	private Enum_RangeFldTitlePos FFldTitlePos;
	public Enum_RangeFldTitlePos FldTitlePos {
		get { return this.FFldTitlePos; }
		set { this.FFldTitlePos = value; }
	}

	private int FColNumEachRow;
	public int ColNumEachRow {
		get { return this.FColNumEachRow; }
		set { this.FColNumEachRow = value; }
	}
	private string FSysVar;
	public string SysVar {
		get { return this.FSysVar; }
		set { this.FSysVar = value; }
	}

	private Enum_MbInventoryMultiFldArrange FMultiFldArrange;
	public Enum_MbInventoryMultiFldArrange MultiFldArrange {
		get { return this.FMultiFldArrange; }
		set { this.FMultiFldArrange = value; }
	}

	private bool FContainTitle;
	public bool ContainTitle {
		get { return this.FContainTitle; }
		set { this.FContainTitle = value; }
	}
	#endregion
	/// <summary>
	/// Both collections start as empty lists rather than null, so items can be added right after
	/// construction.
	/// </summary>
	public List<MbInventoryItem> Items = new List<MbInventoryItem>();
	public List<MbInventoryItemAdv> ItemAdvs = new List<MbInventoryItemAdv>();

	/// <summary>
	/// Copies the current ListId into ListId_0 and sets ExistsInDB to true. ListId_0 keeps the
	/// value it had at that moment, even if ListId changes later.
	/// </summary>
	internal override void __n517a53d11601961337305597() {
		ListId_0 = ListId;
		ExistsInDB = true;
	}
}
