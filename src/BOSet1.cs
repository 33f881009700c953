/*
 * Keeps two database accessors, one for the server and one for the local store, and swaps the
 * inherited accessor between them. Connect or either JoinTrans fills both; until then both fields
 * are null, so Link2Server_ and Link2Local_ would set m_oDba to null.
 */
using ObraVan;
using System;using System.Collections.Generic;

/// <summary>
/// 扩展的BOSet类，这个类摒弃了data模型。
/// </summary>
public abstract class BOSet1: BOSet
{
    protected IDBAccessor m_oDba2Server;
    protected IDBAccessor m_oDba2Local;

    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        base.Connect(st, otherDB,localDbKey);
        // The base call has just set m_oDba, so the server accessor copies it; reordering would
        // capture an older accessor.
        this.m_oDba2Server = this.m_oDba;
        this.m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey);
    }

    /// <summary>
    /// 加入事务处理
    /// </summary>
    public void JoinTrans(IDBAccessor dba2Server, IDBAccessor dba2Local)
    {
        this.m_oDba2Server = dba2Server;
        this.m_oDba2Local = dba2Local;
        // Only the server accessor joins the base transaction.
        base.JoinTrans(this.m_oDba2Server);
    }

    public void JoinTrans(BaseDBOperator x)
    {
        base.JoinTrans(x);
        this.m_oDba2Server = this.m_oDba;
        this.m_oDba2Local = DBHelper.CreateDba2Local(m_sLocalDbKey);
    }

    internal void lx(IDBAccessor b){
        this.m_oDba2Local = b;
    }


    /// <summary>
    /// 连接到远程库（数据应该主动存储到服务器上）
    /// </summary>
    protected void Link2Server_()
    {
        this.m_oDba = this.m_oDba2Server;
        
    }

    /// <summary>
    /// 连接到本地库（数据保存在本地）。
    /// </summary>
    protected void Link2Local_()
    {
        this.m_oDba = this.m_oDba2Local;
    }
}
