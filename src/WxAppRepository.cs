/*
 * Maps rows of the ES_WxApp table (ES_v_WxApp is also given to SetTableName) to WxApp_ objects and
 * back. WxAppRepository works through BOSet's MainTable: each public call clears earlier values
 * and filters, sets its own filters, runs one query or write, and converts rows with QueryOne or
 * fills columns with Set_Fld_Value. Reads signal failure by returning null or an empty list after
 * SetErr. Writes and deletes run inside BeginTrans, CommitTrans and EndTrans and return false on
 * failure. Save2DB uses WxApp_'s Id to choose between insert and update.
 */
using ObraVan;
using System;
using System.Collections.Generic;

/// <summary>
/// Carries one record's columns; besides the public properties it holds a key value (Id0) and a
/// text form (Text), which change only through SetKeyValue and SetText.
/// </summary>
public class WxApp_
{


    private int _Id = 0;
    public int Id {
        get { return _Id; }
        set { _Id = value; }
    }

    private int _AppId = 0;
    public int AppId {
        get { return _AppId; }
        set { _AppId = value; }
    }

    private string _Db;
    public string Db {
        get { return _Db; }
        set { _Db = value; }
    }

    private string _CorpId;
    public string CorpId {
        get { return _CorpId; }
        set { _CorpId = value; }
    }

    private int _AgentId = 0;
    public int AgentId {
        get { return _AgentId; }
        set { _AgentId = value; }
    }

    private string _WxAppName;
    public string WxAppName {
        get { return _WxAppName; }
        set { _WxAppName = value; }
    }

    private string _Secret;
    public string Secret {
        get { return _Secret; }
        set { _Secret = value; }
    }

    private string _AdminSecret;
    public string AdminSecret {
        get { return _AdminSecret; }
        set { _AdminSecret = value; }
    }

   

    private string _Token;
    public string Token {
        get { return _Token; }
        set { _Token = value; }
    }
    private string _EncodingAESKey;
    public string EncodingAESKey {
        get { return _EncodingAESKey; }
        set { _EncodingAESKey = value; }
    }



    private int _CustomMenu = 0;
    public int CustomMenu {
        get { return _CustomMenu; }
        set { _CustomMenu = value; }
    }

    private string _RedirectDomain;
    public string RedirectDomain {
        get { return _RedirectDomain; }
        set { _RedirectDomain = value; }
    }

    /// <summary>
    /// text starts as an empty string, not null, so Text reads empty until QueryOne or SetText
    /// fills it.
    /// </summary>
    private string text = "";
    /// <summary>
    /// Existing drives Save2DB: an Id of 0 gives false and an insert, and any other Id, negative
    /// ones included, gives true and an update.
    /// </summary>
    public bool Existing {
        get { return (this.Id == 0) ? false : true; }
    }

    private string _Url;
    public string Url
    {
        get { return _Url; }
        set { _Url = value; }
    }

    /// <summary>
    /// ScanLogin is a bool here but an Int column; Set_Fld_Value writes 1 or 0 and QueryOne turns
    /// only 1 back into true.
    /// </summary>
    private bool _ScanLogin=false;

    public bool ScanLogin
    {
        get { return _ScanLogin; }
        set { _ScanLogin = value; }
    }

    private int _AppType =0;
    public int AppType {
        get { return _AppType; }
        set { _AppType = value; }
    }

    private DateTime _UpdTime;

    public DateTime UpdTime
    {
        get { return _UpdTime; }
        set { _UpdTime = value; }
    }


    /// <summary>
    /// keyvalue is kept apart from Id; QueryOne and the insert path of Save2DB set both to the same
    /// stored Id, and Set_Fld_Value passes it to SetFldValue next to Id.
    /// </summary>
    private int keyvalue = 0;

    public int Id0 {
        get {
            return this.keyvalue;
        }
    }

    public void SetKeyValue(int id) {
        this.keyvalue = id;
    }
    public string Text {
        get {
            return this.text;
        }
    }

    public void SetText(string s) {
        this.text = s;
    }
}

/// <summary>
/// One instance owns one MainTable whose values, filters and error state are reused by every call;
/// each public method clears values and filters first so that one call's filters do not carry into
/// the next.
/// </summary>
public class WxAppRepository : BOSet {


    /// <summary>
    /// Declares the table and its sixteen fields; these field names must match the strings in
    /// Set_Fld_Value, QueryOne and the update list in Save2DB, so a rename has to be made in all
    /// four places.
    /// </summary>
    protected override void Init_() {
        this.MainTable.SetTableName("ES_WxApp", "ES_v_WxApp", "微信应用", "", "");
        // Id is the only field given a system-id kind (SysIdWxApp) and the longer AddField
        // overload; Save2DB reads its value back after an insert.
        this.MainTable.AddField("Id", ESDataTypes.Int, "", "编号", 0, true, CESEnum_SysId.SysIdWxApp, false, "", "", 0, false, true, "", 0, "", "");
        this.MainTable.AddField("AppId", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("Db", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, true, "", "");
        this.MainTable.AddField("CorpId", ESDataTypes.NVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("AgentId", ESDataTypes.Int, "", "微信中的应用号", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("WxAppName", ESDataTypes.NVarChar, "", "微信中的应用名称", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("Secret", ESDataTypes.NVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("AdminSecret", ESDataTypes.NVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("Token", ESDataTypes.NVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("EncodingAESKey", ESDataTypes.NVarChar, "", "", 100, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("CustomMenu", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("RedirectDomain", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("Url", ESDataTypes.NVarChar, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("ScanLogin", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("AppType", ESDataTypes.Int, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        this.MainTable.AddField("UpdTime", ESDataTypes.DateTime, "", "", 0, false, CESEnum_SysId.none, false, "", "");
        // AgentId and WxAppName are the only two fields passed to AddAk.
        this.MainTable.AddAk("AgentId", 0);
        this.MainTable.AddAk("WxAppName", 0);
    }
    public WxAppRepository() {
        Init_();
    }

    /// <summary>
    /// Chains to the parameterless constructor so that Init_ has declared the fields before Connect
    /// runs with "ESSystem".
    /// </summary>
    public WxAppRepository(CESTypeConnState _cts) : this() {

        this.Connect(_cts, "ESSystem", "");
    }
    /// <summary>
    /// Runs GetOne with whatever filters the caller set, then maps record 0 on success; otherwise
    /// it copies the table's error and returns null, so callers must clear and set filters before
    /// calling it.
    /// </summary>
    private WxApp_ GetOneWxApp_() {
        WxApp_ wxapp_ = null;
        if (this.MainTable.GetOne("")) {
            wxapp_ = QueryOne(0);
        } else {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return wxapp_;
    }

    /// <summary>
    /// AppId and AppType are always filtered and AgentId only when nonzero; for example
    /// GetOneByAppId(5) matches AppId 5 with AppType 0 and any AgentId, while GetOneByAppId(5, 0,
    /// 12) also requires AgentId 12.
    /// </summary>
    public WxApp_ GetOneByAppId(int appId, int appType = 0, int agentId = 0) {
        base.ClearErr();
        base.ClearValuesAndFilter();
        this.MainTable.SetFilter("AppId", appId);
        this.MainTable.SetFilter("AppType", appType);
        if (agentId != 0) {
            this.MainTable.SetFilter("AgentId", agentId);
        }
        return this.GetOneWxApp_();
    }

    /// <summary>
    /// Same flow as GetOneByAppId, filtered on Id alone.
    /// </summary>
    public WxApp_ GetOne(int id) {
        base.ClearErr();
        base.ClearValuesAndFilter();
        this.MainTable.SetFilter("Id", id);
        return this.GetOneWxApp_();
    }

    /// <summary>
    /// Looks up by WxAppName, one of the two fields passed to AddAk.
    /// </summary>
    public WxApp_ GetOne(string name) {
        base.ClearErr();
        base.ClearValuesAndFilter();
        this.MainTable.SetFilter("WxAppName", name);
        return this.GetOneWxApp_();
    }

    /// <summary>
    /// Writes wxapp in one transaction: Set_Fld_Value loads every property, then Existing picks
    /// insert or update. EndTrans in the finally block runs on every exit, including early returns
    /// and exceptions, with isTrans as BeginTrans left it.
    /// </summary>
    public bool Save2DB(WxApp_ wxapp) {
        bool isTrans = false;
        try {
            this.BeginTrans(ref isTrans);
            base.ClearValuesAndFilter();
            this.Set_Fld_Value(wxapp);
            if (!wxapp.Existing) {
                if (!this.MainTable.Add2DB(-1, "", true, -1, false, true)) {
                    base.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
                // Copies the stored Id back into both Id and the key value, so saving the same
                // object again takes the update branch instead of inserting a second row.
                wxapp.Id = this.MainTable.GetFldValue<int>("Id", 0, false);
                wxapp.SetKeyValue(this.MainTable.GetFldValue<int>("Id", 0, false));
            } else {
                // An update writes only these eleven columns, so changes to AppId, Db, WxAppName
                // or AppType on an existing object reach the table only through an insert.
                string fields = "CorpId,AgentId,Secret,AdminSecret,Token,EncodingAESKey,CustomMenu,RedirectDomain,Url,UpdTime,ScanLogin";
                if (!this.MainTable.Update2DB(-1, "", fields)) {
                    base.SetErr(this.MainTable.ErrInfo);
                    return false;
                }
            }
            // The result is whatever CommitTrans returns, so a failed commit also yields false.
            return this.CommitTrans(ref isTrans);
        } catch (System.Exception e) {
            base.SetErr("Error in WxAppRepository.Save2DB: " + e.Message);
            return false;
        }
        finally {
            this.EndTrans(isTrans);
        }
    }

    /// <summary>
    /// Deletes the row whose Id equals wxapp.Id, reading nothing else from the object, with the
    /// same transaction and error handling as Save2DB.
    /// </summary>
    public bool Delete(WxApp_ wxapp) {
        bool isTrans = false;
        try {
            this.BeginTrans(ref isTrans);
            base.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", wxapp.Id);
            if (!this.MainTable.Delete(true, 0, -1)) {
                base.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref isTrans);
        } catch (System.Exception e) {
            base.SetErr("Error in WxAppRepository.Delete: " + e.Message);
            return false;
        }
        finally {
            this.EndTrans(isTrans);
        }
    }
    /// <summary>
    /// Copies every property into MainTable's current values, including AppId, Db, WxAppName and
    /// AppType, which the update list in Save2DB leaves out; Id goes in together with Id0 as an
    /// extra argument.
    /// </summary>
    private void Set_Fld_Value(WxApp_ wxapp) {
        this.MainTable.SetFldValue("Id", wxapp.Id, (object)wxapp.Id0);
        this.MainTable.SetFldValue("AppId", wxapp.AppId);
        this.MainTable.SetFldValue("Db", wxapp.Db);
        this.MainTable.SetFldValue("CorpId", wxapp.CorpId);
        this.MainTable.SetFldValue("AgentId", wxapp.AgentId);
        this.MainTable.SetFldValue("WxAppName", wxapp.WxAppName);
        this.MainTable.SetFldValue("Token", wxapp.Token);
        this.MainTable.SetFldValue("EncodingAESKey", wxapp.EncodingAESKey);
        this.MainTable.SetFldValue("Secret", wxapp.Secret);
        this.MainTable.SetFldValue("AdminSecret", wxapp.AdminSecret);
        this.MainTable.SetFldValue("CustomMenu", wxapp.CustomMenu);
        this.MainTable.SetFldValue("RedirectDomain", wxapp.RedirectDomain);
        this.MainTable.SetFldValue("Url", wxapp.Url);
        this.MainTable.SetFldValue("ScanLogin", wxapp.ScanLogin?1:0);
        this.MainTable.SetFldValue("AppType", wxapp.AppType);
        this.MainTable.SetFldValue("UpdTime", wxapp.UpdTime);
    }
    /// <summary>
    /// Builds a WxApp_ from record i of the last GetOne or GetList result, so i has to be below
    /// RecordNum. The key value and Id come from the same column and so agree. Text receives
    /// MainTable.ToString for that row, called with a "," argument.
    /// </summary>
    private WxApp_ QueryOne(int i = 0) {
        WxApp_ wxapp = new WxApp_();
        wxapp.SetKeyValue(this.MainTable.GetFldValue<int>("Id", i, false));
        wxapp.Id = this.MainTable.GetFldValue<int>("Id", i, false);
        wxapp.AppId = this.MainTable.GetFldValue<int>("AppId", i, false);
        wxapp.Db = this.MainTable.GetFldValue<string>("Db", i, false);
        wxapp.CorpId = this.MainTable.GetFldValue<string>("CorpId", i, false);
        wxapp.AgentId = this.MainTable.GetFldValue<int>("AgentId", i, false);
        wxapp.WxAppName = this.MainTable.GetFldValue<string>("WxAppName", i, false);
        wxapp.Token = this.MainTable.GetFldValue<string>("Token", i, false);
        wxapp.EncodingAESKey = this.MainTable.GetFldValue<string>("EncodingAESKey", i, false);
        wxapp.Secret = this.MainTable.GetFldValue<string>("Secret", i, false);
        wxapp.AdminSecret = this.MainTable.GetFldValue<string>("AdminSecret", i, false);
        wxapp.CustomMenu = this.MainTable.GetFldValue<int>("CustomMenu", i, false);
        wxapp.RedirectDomain= this.MainTable.GetFldValue<string>("RedirectDomain", i, false);
        wxapp.Url = this.MainTable.GetFldValue<string>("Url", i, false);
        // Any stored value other than 1, such as 0 or 2, reads as false.
        wxapp.ScanLogin=this.MainTable.GetFldValue<int>("ScanLogin", i, false)==1;
        wxapp.AppType = this.MainTable.GetFldValue<int>("AppType", i, false);
        wxapp.UpdTime = this.MainTable.GetFldValue<DateTime>("UpdTime", i, false);
        wxapp.SetText(this.MainTable.ToString(i, "", ",", false));
        return wxapp;
    }

    /// <summary>
    /// Loads all rows with no filter and maps each record index from 0 to RecordNum - 1 through
    /// QueryOne. On failure the error is set and the list is empty, which looks the same as a table
    /// with no rows.
    /// </summary>
    public List<WxApp_> GetAll() {
        List<WxApp_> list = new List<WxApp_>();
        base.ClearValuesAndFilter();
        if (this.MainTable.GetList(false, "", "", false, 0, false)) {
            for (int k = 0; k < this.MainTable.RecordNum; k++) {
                list.Add(this.QueryOne(k));
            }
        } else {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return list;
    }

    /// <summary>
    /// Same as GetAll but limited to rows with the given AppId.
    /// </summary>
    public List<WxApp_> GetAll(int appId) {
        List<WxApp_> list = new List<WxApp_>();
        base.ClearValuesAndFilter();
        this.MainTable.SetFilter("AppId", appId);
        if (this.MainTable.GetList(false, "", "", false, 0, false)) {
            for (int k = 0; k < this.MainTable.RecordNum; k++) {
                list.Add(this.QueryOne(k));
            }
        } else {
            this.SetErr(this.MainTable.ErrInfo);
        }
        return list;
    }

    /// <summary>
    /// Left empty; this repository maps rows in QueryOne and Set_Fld_Value instead.
    /// </summary>
    protected override void GetBO_() {
    }

    protected override void SetBO_() {
    }

    /// <summary>
    /// Deletes by Id alone, with the same transaction and error handling as Delete(WxApp_).
    /// </summary>
    public bool Delete(int id) {
        bool isTrans = false;
        try {
            this.BeginTrans(ref isTrans);
            base.ClearValuesAndFilter();
            this.MainTable.SetFilter("Id", id);
            if (!this.MainTable.Delete(true, 0, -1)) {
                base.SetErr(this.MainTable.ErrInfo);
                return false;
            }
            return this.CommitTrans(ref isTrans);
        } catch (System.Exception e) {
            base.SetErr("Error in WxAppRepository.Delete: " + e.Message);
            return false;
        }
        finally {
            this.EndTrans(isTrans);
        }
    }




}
