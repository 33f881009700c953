/*
 * Stores and restores saved versions of a template workbook and its CSS for an RtId, kept as rows
 * of ES_TmpHistory. Loads go through mGetOneFromMainTable, which marks each object as already in
 * the database, and Save uses that flag to choose between insert and update inside a transaction.
 * GetFile and SaveFile move the TmpFile blob between the database and an .xlsx file in the work
 * directory. Failures are recorded with SetErr, and the method then returns null or false instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using ObraVan;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Data.OleDb;
using System.Xml;
using ICSharpCode.SharpZipLib.GZip;
using ESCore;

public class cTmpHistory : BOItem
{
    //基本属性
    public int Id=0;
    /// <summary>
    /// Copy of Id taken by __n517a53d11601961337305597 when the object is loaded or inserted.
    /// </summary>
    internal int mOldId;
    public string RtId = "";
    public string TmpFile = "";
    public string Css = "";
    
    //仅供保存时使用 
    internal override void __n517a53d11601961337305597() {
        mOldId = Id;
        ExistsInDB = true;
    }
}

public class cTmpHistoryRepo:BOSet
{
    internal XmlDocument mTmplateNameXmlDoc = new XmlDocument();

    public cTmpHistoryRepo() {
        Init_();
    }
    
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st);
    }

    #region 模板
    protected override void Init_()
    {
        SetMainTable("ES_TmpHistory", "ES_TmpHistory", "", "", "", "");
        AddFldInMain("Id", ESDataTypes.Number, "", "", 0,true);
        AddFldInMain("RtId", ESDataTypes.Text, "", "", 0);
        AddFldInMain("TmpFile", ESDataTypes.Blob, "", "", 0);
        AddFldInMain("Css", ESDataTypes.Blob, "", "", 0, false, CESEnum_SysId.none,false,"","",0,false,false);
        AddFldInMain("CreUId", ESDataTypes.Number, "", "", 0);
        AddFldInMain("CreUName", ESDataTypes.Text, "", "", 50);
        AddFldInMain("CreTime", ESDataTypes.DateTime, "", "", 0);
    }

    protected override void GetBO_()
    {
        throw new NotImplementedException();
    }

    protected override void SetBO_()
    {
        throw new NotImplementedException();
    }
    #endregion 模板


    /// <summary>
    /// Builds a new object from one MainTable row; the default row 0 is the single record that
    /// GetOne loads.
    /// </summary>
    cTmpHistory mGetOneFromMainTable(int row=0) {
        cTmpHistory history = new cTmpHistory();

        history.Id = MainTable.GetFldValue<int>("Id",row);
        history.RtId = MainTable.GetFldValue<string>("RtId",row);
        history.TmpFile= MainTable.GetFldValue<string>("TmpFile",row);
        history.Css = MainTable.GetFldValue<string>("Css",row);
        history.CreUid = MainTable.GetFldValue<int>("CreUid",row);
        history.CreUName = MainTable.GetFldValue<string>("CreUName",row);
        history.CreTime = MainTable.GetFldValue<DateTime>("CreTime",row);
        history.__n517a53d11601961337305597();
        return history;
    }

    /// <summary>
    /// Writes every property of the object into the given MainTable row before Add or Update sends
    /// it.
    /// </summary>
    void mSetOneToMainTable(cTmpHistory history,int row=0){
        MainTable.SetFldValue("Id", history.Id,row);
        MainTable.SetFldValue("RtId", history.RtId,row);
        MainTable.SetFldValue("TmpFile", history.TmpFile,row);
        MainTable.SetFldValue("Css", history.Css,row);
        MainTable.SetFldValue("CreUid", history.CreUid,row);
        MainTable.SetFldValue("CreUName", history.CreUName,row);
        MainTable.SetFldValue("CreTime", history.CreTime,row);
    }

    /// <summary>
    /// Returns one object per loaded record, in MainTable order; no matching rows gives an empty
    /// list, and a failed query gives null with the error recorded.
    /// </summary>
    public List<cTmpHistory> GetAll(string rtId)
    {
        try {
            // Clears the values and filter left by an earlier call, so only the RtId filter below
            // applies.
            ClearValuesAndFilter();

            MainTable.SetFilter("RtId", rtId,"=");
            
            bool blRet = GetList();
            if (!blRet)
                ThrowError(ErrInfo);

            List<cTmpHistory> rList = new List<cTmpHistory>();
            for (int i = 0; i < MainTable.RecordNum; i++) {
                rList.Add(mGetOneFromMainTable(i));
            }
            return rList;
        }
        catch (Exception ex) {
            SetErr("Error in cTmpHistory.GetAll:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// Loads the record whose Id matches; a failed load returns null instead of an empty object.
    /// </summary>
    public cTmpHistory GetOne(int id)
    {
        try
        {
            ClearValuesAndFilter();

            MainTable.SetFilter("Id", id, "=");
            bool blRet = GetOne(false);
            if (!blRet)
                ThrowError(ErrInfo);


            return mGetOneFromMainTable();
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpHistoryRepo.GetOne:" + ex.Message, CESEnum_ErrType.Customed);
            return null;
        }
    }

    /// <summary>
    /// blTrans goes by ref to BeginTrans and CommitTrans, and the finally block passes it to
    /// EndTrans on success, failure and exception alike.
    /// </summary>
    public bool Save(ref cTmpHistory history)
    {
        bool blTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blTrans);

            // A new object (ExistsInDB false) is inserted with a fresh Id; a loaded or already
            // saved one is updated.
            if (!history.ExistsInDB)
                mAdd(history);
            else
                mUpdate(history);
            
            return CommitTrans(ref blTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cTmpHistoryRepo.Save:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally {
            EndTrans(blTrans);
        }
    }

    void mAdd(cTmpHistory history)
    {
        // Any Id the caller set is overwritten by the next value of the SysIdTmpHistoryId
        // sequence.
        int iId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTmpHistoryId);
        history.Id = iId;

        mSetOneToMainTable(history);
        if (!Add())
            ThrowError(ErrInfo);

        // Marks the object as stored only after Add succeeds, so a failed insert leaves it new.
        history.__n517a53d11601961337305597();

    }

    void mUpdate(cTmpHistory history)
    {
        mSetOneToMainTable(history);
        if (!Update())
            ThrowError(history.ErrInfo);
    }

    /// <summary>
    /// Deletes the record with this Id inside its own transaction; any failure returns false with
    /// the error recorded.
    /// </summary>
    public bool Delete(int id) {
        bool blTrans = false;
        try {
            ClearValuesAndFilter();
            BeginTrans(ref blTrans);

            MainTable.SetFilter("Id", id, "=");

            bool blRet =Delete(true, false, true);
            if (!blRet)
                ThrowError(ErrInfo);

            blRet = CommitTrans(ref blTrans);
            if (!blRet)
                return false;

            return true;
        }
        catch (Exception e) {
            SetErr("Error in cTmpHistoryRepo.Delete:" + e.Message,CESEnum_ErrType.Customed);
            return false;
        }
        finally {
            EndTrans(blTrans);
        }
    }

    //将数据库中的模板文件文件复制到规定目录
    public bool GetFile(cTmpHistory history,ref string fileName) {
      
        // The target is a file named RtId plus ".xlsx" in the work directory. The blob path is
        // read from MainTable row 0, so that row must already hold this record, for example after
        // GetOne.
        string wkDir = DBHelper.GetKKWkDir(m_oConnState, "");
        string wkFile = Pubfunc.FileSpec( wkDir,history.RtId + ".xlsx");
        string dir = "";

        Pubfunc.GetPureFileName(wkFile, ref dir);
        if (!string.IsNullOrEmpty(dir)) {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
        // guc is set to the work directory before the TmpFile field source is read.
        MainTable.guc = wkDir;

        string tmpFile = MainTable.GetFldSource("TmpFile", 0);
        if (string.IsNullOrEmpty(tmpFile)) {
            // No stored file for this record: error 52805 is recorded with the RtId and no file is
            // produced.
            SetErr(52805, history.RtId);
            return false;
        }
        
        // When the source already is the target file, nothing is moved.
        if (tmpFile != wkFile) {
            // File.Move throws if the destination exists, so an older copy is deleted first.
            if (File.Exists(wkFile))
                File.Delete(wkFile);

            File.Move(tmpFile, wkFile);
        }

        fileName = wkFile;
        return true;
    }
    //将工作区文件和css保存到数据库
    public bool SaveFile(cTmpHistory history,string fileName, string css) {
        if (string.IsNullOrEmpty(fileName)) //防止模板还没生成下载的历史被下载
            return true;

        ClearValues();

        bool blTrans = false;
        try {
            BeginTrans(ref blTrans);

            if (!string.IsNullOrEmpty(fileName)) {
                MainTable.ClearValues();
                // Id and RtId are set so the updates below reach the row of this history record.
                MainTable.SetFldValue("Id", history.Id, (object)history.Id);
                MainTable.SetFldValue("RtId", history.RtId, history.RtId);

                // The TmpFile blob is taken from the file at fileName, while Css is taken from the
                // given string.
                MainTable.SetFldBlob("TmpFile", fileName);
                MainTable.SetFldBlob("Css", css);
                // Css is written before TmpFile; if that write fails, the method returns false
                // before CommitTrans is reached.
                if (!MainTable.Update2DB(-1, "", "Css"))
                    return false;
                //处理blob fld
                if (!MainTable.Update2DB(-1, "", "TmpFile"))
                    ThrowError(MainTable.ErrInfo);
            }

            return CommitTrans(ref blTrans);
        }
        catch (ESCustomedException ex){
            SetErr(ex);
            return false;
        }
        catch (Exception ex) {
            SetErr("Error in cTmp.SaveFile: " + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally {
            EndTrans(blTrans);
        }
    }
}
