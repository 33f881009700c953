/*
 * Holds one column's definition together with snapshot copies (the _0 members) of its id, name,
 * inner type, virtual flag and key flag. The snapshot is taken by __n517a53d11601961337305597, and
 * IfChange and IfTypeChange compare the live values against it. toXml writes a Field element with
 * a dataType child, and loadFromXml reads that same shape back. ESDBFields is a list of these
 * fields keyed by both name and id.
 */
using System.Xml;

public partial class ESDBField:BOItem
{
	/// <summary>The data domain of the field as a template table exports it (length, decimals, description, pattern, design right, built in).</summary>
	public int DomainDataLen;
	public int DomainDataDec;
	public string DomainDescription = "";
	public string DomainMatchPattern = "";
	public bool DomainOtherCanDesign;
	public bool DomainPreDefined;

	public string DtName = "";
	public string DtRefName = "";
	public int DtId;

	public string Name = "";
	public string DataType = "";
	public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
	public string InnerType = "";
	public string PicType = "";
	public int No;
	public int L;
	public string Expr = "";
	public bool NotNull;
	public bool IsPk;
	public bool WaitAdd;
	public bool DataEncrypt;
	public bool DataEncrypt_0;
	public bool DataDecrypt;
	public bool DataDecrypt_0;

	/// <summary>
	/// These carry the dataType child's length, decimals, description, pattern and flags, which
	/// toXml and loadFromXml use. The public Domain* fields above are not read or written in this
	/// file.
	/// </summary>
	internal int DataDec;
	internal int DataLen;
	internal bool otherCanDesign;
	internal bool PreDefined;

	private int id;
	public int Id {
		get { return id; }
		internal set { id = value; }
	}

	/// <summary>
	/// The _0 members hold the values as last stored, and only __n517a53d11601961337305597 sets
	/// them here.
	/// </summary>
	private int id_old;
	public int Id_0 {
		get { return id_old; }
		internal set { id_old = value; }
	}
	private string name_old;
	public string Name_0 {
		get { return name_old; }
		internal set { name_old = value; }
	}
	private string innerType_old;
	public string InnerType_0 {
		get { return innerType_old; }
		internal set { innerType_old = value; }
	}
	private string realName;
	public string RealName {
		get { return realName; }
		set { realName = value; }
	}

	internal string description = "";
	internal string MatchPattern = "";

	private bool isPk_0;
	public bool IsPk_0 {
		get { return isPk_0; }
		internal set { isPk_0 = value; }
	}

	private bool isIdentity;
	public bool IsIdentity {
		get { return isIdentity; }
		internal set { isIdentity = value; }
	}
	private bool isVirtual_0;
	public bool IsVirtual_0 {
		get { return isVirtual_0; }
		internal set { isVirtual_0 = value; }
	}

	private bool isVirtual;
	public bool IsVirtual {
		get { return isVirtual; }
		set { isVirtual = value; }
	}

	private bool isUnique;
	public bool IsUnique {
		get { return isUnique; }
		set { isUnique = value; }
	}

	/// <summary>
	/// A field that was never snapshotted reports a change. For example, Name "" compared with a
	/// null Name_0 is unequal, so the result is true.
	/// </summary>
	internal bool IfChange {//表示字段内部结构有变化
		get {
			bool retval = Name != Name_0
				|| InnerType != InnerType_0
				|| IsPk != IsPk_0;
			return retval;
		}
	}
	/// <summary>The column's name, type or key flag changed since it was loaded (IfChange).</summary>
	internal bool StructChanged => IfChange;
	/// <summary>Marks the field as stored after its save committed.</summary>
	internal void OnAfterSave() => MarkSaved();
	/// <summary>
	/// Narrower than IfChange, so a rename alone or a key-flag toggle leaves this false.
	/// </summary>
	internal bool IfTypeChange {//表示字段数据类型有变化
		get {
			return InnerType != InnerType_0;
		}
	}

	/// <summary>
	/// Copies the live values into the snapshot and sets ExistsInDB, after which IfChange is false
	/// until an edit. RealName and IsUnique have no snapshot.
	/// </summary>
	internal override void __n517a53d11601961337305597()
	{
		Id_0 = Id;
		Name_0 = Name;
		InnerType_0 = InnerType;
		IsVirtual_0 = IsVirtual;
		IsPk_0 = IsPk;
		ExistsInDB = true;
	}

	/// <summary>
	/// Flags are written as "1"/"0" and BaseType as its integer value. IdxId, Hidden, IsCond and
	/// OrdType are always "0". loadFromXml reads neither Id nor those fixed attributes.
	/// </summary>
	internal XmlElement toXml(XmlDocument doc) {
		XmlElement x = doc.CreateElement("Field");
		x.SetAttribute("FldName",Name);
		x.SetAttribute("FldNo",No.ToString());
		x.SetAttribute("DataType",DataType);
		x.SetAttribute("BaseType",((int)BaseType).ToString());
		x.SetAttribute("InnerType",InnerType);
		x.SetAttribute("NotNull",NotNull ? "1" : "0");
		x.SetAttribute("RealName",RealName);
		x.SetAttribute("IfPk",IsPk ? "1" : "0");
		x.SetAttribute("IdxId","0");
		x.SetAttribute("PicType",PicType);
		x.SetAttribute("Len",L.ToString());
		x.SetAttribute("Expr",Expr);
		x.SetAttribute("IsIdentity",IsIdentity ? "1" : "0");
		x.SetAttribute("Id",Id.ToString());
		x.SetAttribute("Hidden","0");
		x.SetAttribute("IsCond","0");
		x.SetAttribute("OrdType","0");

		//datatype 子节点
		XmlElement dt = doc.CreateElement("dataType");
		// The dataType element is the only child appended, which matches loadFromXml reading
		// x.FirstChild.
		x.AppendChild(dt);
		dt.SetAttribute("Name",DataType);
		dt.SetAttribute("BaseType",((int)BaseType).ToString());
		dt.SetAttribute("DataDec",DataDec.ToString());
		dt.SetAttribute("DataLen",DataLen.ToString());
		dt.SetAttribute("description",description);
		dt.SetAttribute("InnerType",InnerType);
		dt.SetAttribute("MatchPattern",MatchPattern);
		dt.SetAttribute("otherCanDesign",otherCanDesign ? "1" : "0");
		dt.SetAttribute("PreDefined",PreDefined ? "1" : "0");
		dt.SetAttribute("isIdentity",IsIdentity ? "1" : "0");
		
		return x;
	}

	/// <summary>
	/// The main element and its dataType child both carry DataType, BaseType, InnerType and
	/// IsIdentity. The child's values are read last and win. Any flag other than "0" counts as
	/// true, including a missing attribute.
	/// </summary>
	/// <summary>ESDBViewRepo.FromXml's name for loadFromXml.</summary>
	internal void FromXmlInner(XmlElement x) => loadFromXml(x);

	/// <summary>
	/// int.Parse throws a FormatException when FldNo, BaseType or Len is missing, because
	/// GetAttribute returns "" for an absent attribute.
	/// </summary>
	internal void loadFromXml(XmlElement x) {
		Name = x.GetAttribute("FldName");
		No = int.Parse(x.GetAttribute("FldNo"));
		DataType = x.GetAttribute("DataType");
		BaseType = (CESEnum_BaseType) int.Parse(x.GetAttribute("BaseType"));
		InnerType = x.GetAttribute("InnerType");
		NotNull = x.GetAttribute("NotNull") == "0" ? false : true;
		RealName = x.GetAttribute("RealName");
		IsPk = x.GetAttribute("IfPk") == "0" ? false : true;
		PicType = x.GetAttribute("PicType");
		L = int.Parse(x.GetAttribute("Len"));
		Expr = x.GetAttribute("Expr");
		IsIdentity = x.GetAttribute("IsIdentity") == "0" ? false : true;

		// Throws if the element has no child (null) or if the first child is not an element, such
		// as whitespace text.
		XmlElement dt = (XmlElement)x.FirstChild;
		DataType = dt.GetAttribute("Name");
		BaseType = (CESEnum_BaseType)int.Parse(dt.GetAttribute("BaseType"));
		DataDec = int.Parse(dt.GetAttribute("DataDec"));
		DataLen = int.Parse(dt.GetAttribute("DataLen"));
		description = dt.GetAttribute("description");
		InnerType = dt.GetAttribute("InnerType");
		MatchPattern = dt.GetAttribute("MatchPattern");
		otherCanDesign = dt.GetAttribute("otherCanDesign") == "0" ? false : true;
		PreDefined = dt.GetAttribute("PreDefined") == "0" ? false : true;
		IsIdentity = dt.GetAttribute("isIdentity") == "0" ? false : true;
	}
}

public class ESDBFields:BOList<ESDBField> 
{	
	/// <summary>The field of that name (null when none).</summary>
	[System.Runtime.CompilerServices.IndexerName("At")]
	public ESDBField this[string name] => Item(name);

	/// <summary>
	/// Keyed by the field's name and id, so both must be set before the field is added.
	/// </summary>
	public void Add(ESDBField f)
	{
		this.Add(f.Name,f,f.Id);
	}

	/// <summary>
	/// Only the listed values are set, so InnerType, DataType and the other members keep their
	/// defaults.
	/// </summary>
	public void Add(int id, string name, string realName, CESEnum_BaseType baseType, bool notNull, bool isUnique)
	{
		ESDBField x = new ESDBField();
		x.Id = id;
		x.Name = name;
		x.RealName = realName;
		x.BaseType = baseType;
		x.NotNull = notNull;
		x.IsUnique = isUnique;
		this.Add(x.Name,x,x.Id);
	}
}
