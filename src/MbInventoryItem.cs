/*
 * Data holders for one entry of a list. MbInventoryItem keeps the list, field, position and tab
 * numbers plus SysVar, and MbInventoryItemAdv adds display settings such as title, font size,
 * column span, label hiding, alignment, show type and style. Each property only reads and writes
 * its backing field, with no checks or defaults beyond those of the type. The repositories fill
 * these objects one table row at a time.
 */
using ObraVan;

public class MbInventoryItem {
	#region 属性
	private int FItemId;
	public int ItemId {
		get { return this.FItemId; }
		set { this.FItemId = value; }
	}

	private int FListId;
	public int ListId {
		get { return this.FListId; }
		set { this.FListId = value; }
	}

	private int FFldId;
	public int FldId {
		get { return this.FFldId; }
		set { this.FFldId = value; }
	}

	private int FOrdNum;
	public int OrdNum {
		get { return this.FOrdNum; }
		set { this.FOrdNum = value; }
	}

	private string FFldName;
	public string FldName {
		get { return this.FFldName; }
		set { this.FFldName = value; }
	}

	private int FTabId;
	public int TabId {
		get { return this.FTabId; }
		set { this.FTabId = value; }
	}
	private string FSysVar;
	public string SysVar
	{
		get { return this.FSysVar; }
		set { this.FSysVar = value; }
	}
	#endregion
}
public class MbInventoryItemAdv : MbInventoryItem {
	#region 属性
	private string FTitle;
	public string Title {
		get { return this.FTitle; }
		set { this.FTitle = value; }
	}

	private int FFontSize;
	public int FontSize {
		get { return this.FFontSize; }
		set { this.FFontSize = value; }
	}

	private int FColSpan;
	public int ColSpan {
		get { return this.FColSpan; }
		set { this.FColSpan = value; }
	}

	/// <summary>
	/// Kept as an int rather than a bool, so any integer read from the HideLabel column is stored
	/// as it is.
	/// </summary>
	private int FHideLabel;
	public int HideLabel {
		get { return this.FHideLabel; }
		set { this.FHideLabel = value; }
	}

	private string FAlign;
	public string Align {
		get { return this.FAlign; }
		set { this.FAlign = value; }
	}

	/// <summary>
	/// The repository reads and writes this as an int column and casts it, so a stored number that
	/// matches no enum member still lands here unchanged.
	/// </summary>
	private Enum_MbInventoryItemAdvShowType FShowType;
	public Enum_MbInventoryItemAdvShowType ShowType {
		get { return this.FShowType; }
		set { this.FShowType = value; }
	}
	private string FStyle;
	public string Style { 
		get { return this.FStyle; } 
		set { 
			this.FStyle = value; 
		} }
	#endregion
}
