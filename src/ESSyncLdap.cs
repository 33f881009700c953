/*
 * Keeps local users in step with an LDAP directory through a scheduled task stored among the auto
 * tasks as TaskType Ldap or LdapUpdate. ESSyncLdapRepo loads and saves that task and its schedule
 * through the ESAutoTaskRepo base, reusing its row mapping. LdapTimingSync reads the directory as
 * XML through ESHome, maps each entry onto a department and a user keyed by lowercase login, saves
 * new or changed users, and stops ldap users the directory no longer returns. RefreshSche replaces
 * the pending schedule entry with the next run time.
 */
using System;
using System.Collections.Generic;
using System.Web;
using ObraVan;
using System.DirectoryServices.Protocols;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32;
using System.Xml;

/// <summary>
/// New instances start with TaskType Ldap, which is the type a task from GetOne carries when none
/// is stored yet.
/// </summary>
public class ESSyncLdap : ESAutoTask
{
    public ESSyncLdap()
    {
        this.TaskType = CESEnum_AutoTaskType.Ldap;
    }
}

public class ESSyncLdaps : BOList<ESSyncLdap>
{
}


public class ESSyncLdapRepo : ESAutoTaskRepo
{
    /// <summary>
    /// The base connection and transaction-joining members are re-declared public here and forward
    /// with the same arguments.
    /// </summary>
    public new void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "") { base.Connect(st, otherDB, localDbKey); }
    public new void Connect(IDBAccessor dba) { base.Connect(dba); }
    public new void ConnectLocal(string key = "", string fileName = "") { base.ConnectLocal(key, fileName); }
    public new void JoinTrans(IDBAccessor dba) { base.JoinTrans(dba);}
    public new void JoinTrans(BaseDBOperator x) { base.JoinTrans(x); }




    protected override void Init_()
    {
        base.Init_();
    }

    protected override void GetBO_()
    {
        base.GetBO_();
    }

    protected override void SetBO_()
    {
        base.SetBO_();
    }


    /// <summary>
    /// The ESAutoTask local is needed because a ref argument must have the parameter's exact type;
    /// it refers to the same object that is returned.
    /// </summary>
    private ESSyncLdap _GetBO99(int nRow = 0)
    {
        ESSyncLdap item = new ESSyncLdap();
        ESAutoTask item_0 = item;
        this._GetBO0(ref item_0, nRow);
        return item;
    }

    /// <summary>
    /// Clears buffer values, then writes the task through the base _SetBO0 via an ESAutoTask local
    /// for the same ref-type reason as _GetBO99.
    /// </summary>
    private void _SetBO99(ref ESSyncLdap x)
    {
        this.ClearValues();
        ESAutoTask x_0 = x;
        this._SetBO0(ref x_0);
    }

    /// <summary>
    /// Tries the Ldap task first, then an LdapUpdate task; when neither exists it returns a new
    /// unsaved ESSyncLdap, so null means only a failed read.
    /// </summary>
    public ESSyncLdap GetOne()
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Ldap);
        if(!this.GetOne(false, "", "", true, false))
        {
            return null;
        }

        if (MainTable.RecordNum == 0)
        {
            this.ClearValuesAndFilter();
            MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.LdapUpdate);
            if(!this.GetOne(false, "", "", true, false))
            {
                return null;
            }

            if (MainTable.RecordNum == 0)
            {
                ESSyncLdap x = new ESSyncLdap();
                return x;
            }
        }

        ESSyncLdap x1 = this._GetBO99(0);
        return x1;

    }

    /// <summary>
    /// The tasks of both kinds, Ldap and LdapUpdate.
    /// </summary>
    public ESSyncLdaps GetAll()
    {
        this.ClearValuesAndFilter();
        MainTable.SetFilter("TaskType", (int)CESEnum_AutoTaskType.Ldap);
        MainTable.AddValue2Filter("TaskType", (int)CESEnum_AutoTaskType.LdapUpdate);
        if (!this.GetList(true, false))
        {
            return null;
        }

        ESSyncLdap x = null;
        ESSyncLdaps list = new ESSyncLdaps();
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            x = this._GetBO99(i);

            list.Add(x);
        }

        return list;
    }


    /// <summary>
    /// Removes the schedule and then the row in one transaction; a false delete or an exception
    /// returns false without committing, and EndTrans runs in finally.
    /// </summary>
    public bool Delete(int taskId)
    {
        bool bTrans = false;
        try
        {
            this.ClearFilter();

            this.BeginTrans(ref bTrans);

            this.delSchedule(taskId);

            MainTable.SetFilter("TaskId",taskId);
            
            if(!this.Delete())
            {
                return false;
            }

            return this.CommitTrans(ref bTrans);

        }
        catch (Exception ex)
        {
            base.SetErr(ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// Name is forced to "LDAP" in both copies; the task is inserted when not ExistsInDB, else
    /// updated, and its schedule is saved before the commit.
    /// </summary>
    public bool Save(ref ESSyncLdap x)
    {
        bool bTrans = false;

        try
        {
            bool bNew = !x.ExistsInDB;
            x.Name = "LDAP";
            x.Name_0 = "LDAP";

            this._SetBO99(ref x);

            bool bRet = false;

            this.BeginTrans(ref bTrans);
            if (bNew)
            {
                bRet = this.Add(true);
            }
            else
            {
                bRet = this.Update(true);
            }

            if (!bRet)
            {
                return false;
            }

            this._saveSchedule(x);

            return this.CommitTrans(ref bTrans);
        }
        catch (Exception ex)
        {
            base.SetErr(ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            base.EndTrans(bTrans);
        }
    }

    /// <summary>
    /// 刷新调度时间。强制执行调度者调用
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool RefreshSche(ESSyncLdap x)
    {
        try
        {
            // Removing the pending entry first lets the one created by NewSche replace it.
            this.delSchedule(x.Id);

            DateTime dt = this.GetLastPTime(x.Id);

            //保证正确的计算出下次调度时间
            DateTime t = x.Schedule.GetNextTime(dt);
            // When the time computed from the last run is already past, for example after the
            // scheduler was stopped for a while, it is recomputed from now.
            if (t < DateTime.Now)
            {
                t = x.Schedule.GetNextTime(DateTime.Now);
            }

            return this.NewSche(x.Id, t);
        }
        catch (Exception ex)
        {
            this.SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Runs one sync pass; returns true on success or when LDEnable is off. User saves pass dba and
    /// the pass ends with dba.CommitTrans; any exception is recorded and returns false.
    /// </summary>
    public bool LdapTimingSync(int taskId,ref ESSyncLdap syncLdap)
    {
        try
        {
            ClearErr();

            ESSyncLdap x = this.GetOne();
            if (x == null)
            {
                return false;
            }
            syncLdap = x;//把所要调用的ldap赋值给syncLdap使得在ldap调度器停用后再次启用时能够在上次ldap更新逻辑的基础上继续执行

            ESHomeRepo hrp = new ESHomeRepo();
            hrp.Connect(st, "", "");
            ESHome home = hrp.GetOne(true, false);
            if (home == null)
            {
                return false;
            }
            if (!home.LDEnable)
            {
                return true;
            }

            string errInfo = "";

            string strXml = home.GetUsersFromLDSNew(ref errInfo, "");
            // If the first fetch reports an error, a second fetch is tried (DirectoryEntry); an
            // error is raised only when that one fails too.
            if (!string.IsNullOrEmpty(errInfo))
            {
                errInfo = "";
                strXml= home.GetUsersFromLDSNew2(ref errInfo, "");
                // From the second fetch, errInfo "1" raises message 55606 and any other non-empty
                // text is raised as is.
                if (errInfo == "1")
                {
                    ThrowError(GetErrMsg(55606));
                }
                else if (errInfo != "")
                {
                    ThrowError(errInfo);
                }
            }

            if (string.IsNullOrEmpty(strXml))
            {
                ThrowError(GetErrMsg(55607));
            }


            #region 自动同步用户-添加LDAP用户

            ESDeptRepo erpDept = new ESDeptRepo();
            erpDept.Connect(st, "", "");
            ESDepts deptAll = erpDept.GetList();
            Dictionary<string, int> mapDepts = new Dictionary<string, int>();
            foreach (ESDept dept in deptAll)
            {
                // Department full names use "-" between levels; "Sales-East" becomes key
                // "Sales/East" to compare with an entry's ou or department value. A duplicate key
                // makes Add throw, ending the pass in the catch.
                mapDepts.Add(dept.FullName.Replace("-", "/"), dept.Id);
            }

            ESUserRepo userRepo = new ESUserRepo();
            userRepo.Connect(st, "", "");
            ESUsers users = userRepo.GetAll();
            if (users == null)
            {
                ThrowError(userRepo.ErrInfo);
            }
            //获取当前所有ldap用户的Id列表，用于和ldap中的用户对比
            string ssLdapUser = "";
            foreach (ESUser esUser in users)
            {
                if (esUser.UType == CESEnum_UserType.ldapUser)
                {
                    Pubfunc.f_appItemToList(esUser.Id.ToString(), ref ssLdapUser);
                }
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strXml);
            XmlElement xmlElement = xmlDoc.DocumentElement;
            // Each child of the document element is one directory entry with its values as
            // attributes; entries without a DN, with DN "-", or lacking name or login are skipped.
            for (int i = 0; i < xmlElement.ChildNodes.Count; i++)
            {
                XmlElement xmlRow = (XmlElement)xmlElement.ChildNodes.Item(i);
                string dn = this.getXmlValue(xmlRow, "DN");
                if (string.IsNullOrEmpty(dn) || dn == "-")
                {
                    continue;
                }
                string name = this.getXmlValue(xmlRow, "name,displayname,cn");
                string login;
                // LDUidFirst puts uid first; otherwise samaccountname and cn are tried before uid.
                if (home.LDUidFirst)
                {
                    login = this.getXmlValue(xmlRow, "uid,samaccountname,cn");
                }
                else
                {
                    login = this.getXmlValue(xmlRow, "samaccountname,cn,uid");
                }
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(login))
                {
                    continue;
                }
                string path = this.getXmlValue(xmlRow, "ou,department");
                string mail = this.getXmlValue(xmlRow, "mail");
                string phone = this.getXmlValue(xmlRow, "telephonenumber,mobile");
                string pwd = this.getXmlValue(xmlRow, "userpassword");
                int deptid;
                // A missing department value or one not in mapDepts sends the user to the
                // department keyed "_root".
                if (string.IsNullOrEmpty(path) || !mapDepts.ContainsKey(path))
                {
                    path = deptAll.Item("_root").Name;
                    deptid = deptAll.Item("_root").Id;
                }
                else
                {
                    deptid = mapDepts[path];
                }

                CESEnum_UserState cESEnum_UserState;
                string accountControl = this.getXmlValue(xmlRow, "useraccountcontrol");
                // Bit 2 of userAccountControl is the Active Directory account-disabled flag: 514 &
                // 2 = 2 gives stopped, 512 & 2 = 0 normal. An empty value counts as normal; a
                // non-numeric one throws in int.Parse.
                if (accountControl != "" && (int.Parse(accountControl) & 2) == 2)
                {
                    cESEnum_UserState = CESEnum_UserState.stopped;
                }
                else
                {
                    cESEnum_UserState = CESEnum_UserState.normal;
                }

                ESUser esUser1;
                if (users.ContainsKey(login.ToLower()))
                {
                    esUser1 = users.Item(login.ToLower());
                    //如果属于同一个ldap，从停用这个ldap用户的列表中剔除。
                    Pubfunc.f_removeItemFromList(esUser1.Id.ToString(), ref ssLdapUser);
                }
                else
                {
                    // A disabled entry with no matching local user is skipped instead of created
                    // as a stopped user.
                    if (cESEnum_UserState == CESEnum_UserState.stopped)
                    {
                        continue;
                    }
                    esUser1 = new ESUser();

                    esUser1.SynLogin = home.UiOption.SynLogin;
                    esUser1.ExitOnNewLogin = home.UiOption.ExitOnNewLogin;
                }

                esUser1.UType = CESEnum_UserType.ldapUser;
                esUser1.LdDn = dn;
                esUser1.Name = this.getSameUserName(name, login.ToLower(), users);
                esUser1.Login = login;
                // Only Ldap tasks set the mapped department; under LdapUpdate the user keeps the
                // DeptId it already carries.
                if (x.TaskType == CESEnum_AutoTaskType.Ldap)
                {
                    esUser1.DeptId = deptid;
                }
                esUser1.Email = mail;
                esUser1.MobilePhone = phone;
                if (!string.IsNullOrEmpty(pwd))
                {
                    esUser1.Pwd = pwd;
                }
                esUser1.DispName = esUser1.Name;
                esUser1.AccState = (int)cESEnum_UserState;
                if (!userRepo.Save(ref esUser1,false,false,false,dba))
                {
                    ThrowError(userRepo.ErrInfo);
                }

                // Adding new users lets a later entry with the same login update this one and lets
                // getSameUserName see its name.
                if (!users.ContainsKey(login.ToLower()))
                {
                    users.Add(login.ToLower(), esUser1);
                }
            }

            //对系统中有，而ldap中无的用户进行停用
            if (!string.IsNullOrEmpty(ssLdapUser))
            {
                if (!userRepo.UpdateUserState(ssLdapUser, CESEnum_UserState.stopped))
                {
                    ThrowError(userRepo.ErrInfo);
                }
            }
            #endregion

            dba.CommitTrans();
            return true;
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-empty attribute among the comma-separated names, e.g.
    /// "telephonenumber,mobile" gives mobile when telephonenumber is empty, or "" when none has a
    /// value.
    /// </summary>
    private string getXmlValue(XmlElement xmlRow, string attrStr)
    {
        if (string.IsNullOrEmpty(attrStr))
        {
            return "";
        }

        string[] attrAry = attrStr.Split(',');
        for (int i = 0; i < attrAry.Length; i++)
        {
            string xmlValue = xmlRow.GetAttribute(attrAry[i]);
            if (!string.IsNullOrEmpty(xmlValue))
            {
                return xmlValue;
            }
        }
        return "";
    }

    /// <summary>
    /// Appends '1' while a user with another lowercase login has the name: "Sales" becomes
    /// "Sales1", then "Sales11" if that is taken too. The caller passes newLogin already
    /// lowercased, and the user's own record never counts.
    /// </summary>
    private string getSameUserName(string newName, string newLogin, ESUsers users)
    {
        foreach (ESUser user in users)
        {
            if (user.Name == newName && newLogin != user.Login.ToLower())
            {
                return getSameUserName(newName + '1', newLogin, users);
            }
        }
        return newName;
    }
}
