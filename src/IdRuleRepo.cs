/*
 * Field-only classes for ID-rule data: an ID part, a record, a used ID and a deleted ID, three of
 * them marked with a table name.
 */
using System;
using ObraVan;

public class CESType_IdPart //ES_IdPart
{
  public CESEnum_IdPartType PartType;
  public string FixText;
  public CESEnum_IdSysVar SysVar;
  public CESEnum_YmdStyle YmdStyle;
  public int NumLen;
  public int PartId;
}

public class CESType_IdRec { //es_id_rec
  public int StdId;
  public string Prefix;
  public string Postfix;
  public int MaxNum;
  public string MaxNumTxt;
  public string NextNumTxt;
  public DateTime GenDate;
}

//es_id_used
public class CESType_IdUsed {
  public string TheId;
  public int StdId;
  public string Prefix;
  public string SesId;
  public string RcId;
  public string WiId;
  public int State;
  /// <summary>
  /// Prefix_1 sits beside Prefix, with Ymd also split into Yy, Mm and Dd; CESType_IdDel repeats the
  /// same set.
  /// </summary>
  public string Prefix_1;
  public DateTime Ymd;
  public int Yy;
  public int Mm;
  public int Dd;
}

public class CESType_IdDel {
  public int StdId;
  public string TheId;

  public string Prefix;

  public string Prefix_1;

  public DateTime Ymd;
  public int Yy;
  public int Mm;
  public int Dd;
  public string RcId;
}
