/*
 * Reads and writes electronic signatures in table ES_Signature, where each image is kept in a blob
 * column. Both lookups filter by user, write each blob to a file under the directory from
 * DBHelper.GetKKWkDir, and return objects that point at that file. Save takes a new SignId from
 * DBHelper.GetSysId and inserts the row. Delete and Update first look the row up by SignId inside
 * a transaction. The string form of GetUserSign builds its SQL from a comma list that SafeIdList
 * reduces to parsed integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ObraVan;

public class ESSignatureRepo:BOSet
{
    /// <summary>
    /// Set by GetBO_ through ReadItem; the public lookups build their own objects.
    /// </summary>
    private ESSignature m_o = new ESSignature();

    public ESSignatureRepo()
    {
        Init_();
    }

    protected override void GetBO_()
    {
        m_o = ReadItem();
    }

    protected override void Init_()
    {
        SetMainTable(@"ES_Signature", "", "", "", "", "");
        AddFldInMain("SignId",ObraVan.ESDataTypes.DTTypeInt, "", "", 0, true, CESEnum_SysId.none, false);
        AddFldInMain("UserId", ObraVan.ESDataTypes.DTTypeInt, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("SignatureName", ObraVan.ESDataTypes.DTTypeString, "", "", 50, false, CESEnum_SysId.none, false);
        AddFldInMain("SignDesc", ObraVan.ESDataTypes.DTTypeString, "", "", 50, false, CESEnum_SysId.none, false);
        AddFldInMain("SignatureFile", ObraVan.ESDataTypes.DTTypeBlob, "", "", 0, false, CESEnum_SysId.none, false);
        AddFldInMain("UpdTime", ObraVan.ESDataTypes.DTTypeDateTime, "", "", 0, false, CESEnum_SysId.none, false);
    }

    /// <summary>
    /// 获取一个用户的电子签名（也可多个，但一个用户一般来说，应当只有一个）
    /// 可以用来到处显示签名图片
    /// </summary>
    /// <param name="userId"></param>
    /// <returns></returns>
    public ESSignatures GetUserSign(int userId)
    {
        ESSignatures oS = new ESSignatures();
        MainTable.ClearValuesAndFilter();
        // Reads every signature of this user, so a user with several signatures gets all of them
        // in the list.
        MainTable.SetFilter("userId", userId);
        string kkWkDir = DBHelper.GetKKWkDir(this.m_oConnState);
        ESSignature o;
        bool bErr = false;
        // Reads only the listed columns; a null recordset becomes an ESProgException carrying the
        // table's error description.
        IESRecordset rs = MainTable.GetRs(false, "SignId,UserId,SignDesc,SignatureName,SignatureFile");

        if (rs != null)
        {
            while (!rs.eof)
            {
                o = new ESSignature();
                o.SignId = rs.get_fieldsInt("SignId");
                o.UserId = rs.get_fieldsInt("UserId");
                o.SignDesc = rs.get_fieldsText("SignDesc");
                o.SignatureName = rs.get_fieldsText("SignatureName");

                // Each image goes to the working directory under its SignatureName, so directory D
                // and name "a.png" give D\a.png, and records sharing a name write the same path.
                o.SignatureFilePath = kkWkDir + @"\" + o.SignatureName;

                rs.ReadBlobToFile("SignatureFile", o.SignatureFilePath, ref bErr);
                // If the blob could not be written, the path is blanked but the signature is still
                // returned.
                if (bErr)
                {
                    o.SignatureFilePath = "";
                }
                oS.Add(o);
                rs.MoveNext();
            }
        }
        else
            throw new ESProgException(MainTable.ErrDescription);

        // Clears the user filter so that later calls on this table do not inherit it.
        MainTable.ClearFilter();

        return oS;
    }



    public Dictionary<int, ESSignature> GetUserSign(string userIds)
    {
        ESSignature o;
        // The subquery picks the smallest SignId for each user, so a user with SignIds 8 and 3
        // yields only SignId 3.
        string strSql = string.Format("select SignId,UserId,SignatureName,SignatureFile from ES_Signature where SignId in (select min(SignId) from ES_Signature where UserId in ({0}) group by userId)", SafeIdList(userIds));
        IESRecordset rs = m_oDba.ExecQuery(strSql, null);
        string kkWkDir = DBHelper.GetKKWkDir(this.m_oConnState);
        Dictionary<int, ESSignature> dicSigns = new Dictionary<int, ESSignature>(); 
        bool bErr = false;

        if (rs != null)
        {
            while (!rs.eof)
            {
                o = new ESSignature();
                o.SignId = rs.get_fieldsInt("SignId");
                o.UserId = rs.get_fieldsInt("UserId");
                o.SignatureName = rs.get_fieldsText("SignatureName");

                o.SignatureFilePath = kkWkDir + @"\" + o.SignatureName;

                rs.ReadBlobToFile("SignatureFile", o.SignatureFilePath, ref bErr);
                if (bErr)
                {
                    o.SignatureFilePath = "";
                }
                // Keeps the first row for each UserId and skips any later row for the same user.
                if (!dicSigns.ContainsKey(o.UserId))
                {
                    dicSigns.Add(o.UserId, o);
                }
                rs.MoveNext();
            }
        }
        else
            throw new ESProgException(MainTable.ErrDescription);
        return dicSigns;
    }

    /// <summary>
    /// Splits the text on commas, trims spaces and single quotes, keeps only the entries that parse
    /// as int, and rejoins them. For example, " 3,'7',x" becomes "3,7". Null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string SafeIdList(string ids)
    {
        if (string.IsNullOrEmpty(ids))
            return ids;
        List<string> parts = new List<string>();
        foreach (string s in ids.Split(','))
        {
            int id;
            if (int.TryParse(s.Trim().Trim('\''), out id))
                parts.Add(id.ToString());
        }
        return string.Join(",", parts);
    }

    private ESSignature ReadItem(int iRow = 0)
    {
        ESSignature o = new ESSignature();
        o.ExistsInDB = true;
        o.SignId = MainTable.GetFldValue<int>("SignId", iRow);
        o.UserId = MainTable.GetFldValue<int>("UserId", iRow);
        o.SignDesc = MainTable.GetFldValue<string>("SignDesc", iRow);
        o.SignatureName = MainTable.GetFldValue<string>("SignatureName", iRow);
        return o;
    }

    protected override void SetBO_()
    {
    }

    private void WriteItem(ESSignature x)
    {
        ClearValues();
        MainTable.SetFldValue("SignId", x.SignId);
        MainTable.SetFldValue("UserId", x.UserId);
        MainTable.SetFldValue("SignDesc", x.SignDesc);
        MainTable.SetFldValue("SignatureName", x.SignatureName);
        // The blob column is filled from the file named by SignatureFilePath.
        MainTable.SetFldBlob("SignatureFile", x.SignatureFilePath);
     
    }

    public bool Save(ESSignature x, ref int id)
    {
        // A fresh id is taken from the system id sequence, replacing any SignId already on x, and
        // it is handed back through id before the insert.
        x.SignId = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdSignId, 1);
        id = x.SignId;
        ClearValues();
        WriteItem(x);
        return Add(true, "", true);
    }

    public bool Delete(int SignId)
    {
        bool bError = false;
        try
        {
            MainTable.SetFilter("SignId", SignId);
            // A failed query returns false; a missing row counts as already deleted and returns
            // true without opening a transaction.
            if (!MainTable.GetOne())
                return false;

            if (MainTable.RecordNum == 0)   // 已经不存在
                return true;
            // The transaction begins only after the row is found, and the finally block calls
            // EndTrans(bError) on every path.
            BeginTrans(ref bError);
            if (!(Delete(false, false, true)))
                return false;

            return CommitTrans(ref bError);
        }
        catch (Exception e)
        {
            // Exceptions are recorded with SetErr and reported as false rather than rethrown.
            SetErr(e);
            return false;
        }
        finally
        {
            EndTrans(bError);
        }
    }

    private bool HasSignAuth()
    {
        // True only when the login's appNo is 2 or 3.
        bool bFlag = m_oConnState.loginInfo.appNo == 2 || m_oConnState.loginInfo.appNo == 3;
        return bFlag;
    }

    public bool Update(ESSignature x)
    {
        bool bError = false;
        try
        {
            ClearValues();
            MainTable.ClearValuesAndFilter();
            MainTable.SetFilter("SignId", x.SignId);
            if (!MainTable.GetOne())
                return false;

            // As in Delete, a missing row returns true, and no transaction is opened.
            if (MainTable.RecordNum == 0)   // 已经不存在
                return true;

            // Only UserId is set, and Update2DB is given "UserId" as its field list, so this
            // writes the new owner of an existing signature.
            MainTable.SetFldValue("UserId", x.UserId);

            BeginTrans(ref bError);

            if (!MainTable.Update2DB(-1, "", "UserId"))
            {
                SetErr(MainTable.ErrInfo);
                return false;
            }
            return CommitTrans(ref bError);

        }
        finally
        {
            EndTrans(bError);
        }
    }

}
