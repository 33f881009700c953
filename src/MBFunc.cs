/*
 * Holds menu-entry data in two plain records that have no behaviour of their own. MbFuncInfo
 * carries one entry's identity, ownership, link target, display settings and watermark printing
 * settings. MbFuncClass carries five values whose names match five MbFuncInfo properties. Every
 * property only reads or writes its private field, so callers fill and read the objects directly
 * and need no call order. Unset fields keep the language defaults: null strings, zero integers and
 * false flags.
 */
using System;
using System.IO;

using ObraVan;

/// <summary>
/// A mutable record for one menu entry. Nothing here checks that related fields agree, so whoever
/// fills it must keep pairs such as LinkType and LinkId consistent.
/// </summary>
public class MbFuncInfo
{
    /// <summary>
    /// Set to 0 explicitly, which matches the default an int field would get anyway.
    /// </summary>
    int _ObjType = 0;	    //对象类型
    int _Id;				//对象ID

    string _Name;		//菜单标识
    int _ClassId;		//菜单类型
    string _ClassName;	//菜单类型描述

    string _OrdNum;		//菜单序列号
    int _UserId;		//该菜单所属单位／部门
    string _RtId;		//单位栏目标识
    /// <summary>
    /// When true, the entry's permission covers viewing only.
    /// </summary>
    bool _RtQryOnly;       //权限位仅仅为查看

    int _QryId;			//绑定的搜索
    string _FuncNo;		//菜单编号

    string _FuncName;	//菜单名称
    string _Icon;		//图标路径
    string _FullName;

    int _FuncId;		//功能ID
    /// <summary>
    /// Chooses what kind of object LinkId names, either a function or a search per the comment
    /// beside it; the two values are stored independently and never cross-checked.
    /// </summary>
    int _LinkType;	//关联对象类型: 功能，搜索
    string _LinkId;	//关联对象标识

    string _LinkName;	//关联对象描述
    int _OpType;		//操作参数

    int _Version;		//版本
    int _FormList;		//表单列表
    string _Path;		//菜单路径

    int _MpId;				//标签所属的MAINPAGE对象

    bool _Enable;

    /// <summary>
    /// Nothing links this flag to DirectFillName, so either can be set without the other.
    /// </summary>
    bool _DirectFill;       //能否直接打开服务指南
    string _DirectFillName;

    /// <summary>
    /// Exposed through the single-letter property W; it stays false unless a caller sets it.
    /// </summary>
    bool _w = false;        //是否是自定义菜单

    //新增加的表示链接类型的两个变量
    bool _IsOuterLink;     //是否外部链接
    int _LinkUserId;    //链接用户id

    //专门用于存储登陆用户的名称
    string _LinkUserName;


    /// <summary>
    /// Has no initializer, so it holds the type's default value until WaterMarkingUseType is
    /// assigned.
    /// </summary>
    CESEnum_WaterMarkingUseType _WaterMarkingUseType;
    string _WaterMarkingUseRange;
    string _PrtCfg; //打印参数
    string _IconProp;   //colspan,rowspan,bgcolor
    string _Grp;//组件版权标识

    /// <summary>
    /// A public field rather than a property, created fresh with each MbFuncInfo, so it is non-null
    /// on a new instance. Changes made through it are visible to every holder of that instance, and
    /// nothing stops a caller from replacing it or assigning null.
    /// </summary>
    public ESWaterMarking ESWaterMarking=new ESWaterMarking();

    public int ObjType
    {
        set{this._ObjType = value;}
        get{return this._ObjType;}
    }
	  
    /// <summary>
    /// 对象ID
    /// </summary>
    public int Id
    {
        set{this._Id = value;}
        get{return this._Id;}
    }

    public string Name
    {
        set{this._Name = value;}
        get{return this._Name;}
    }

    public int ClassId
    {
        set{this._ClassId = value;}
        get{return this._ClassId;}
    }

    public string ClassName
    {
        set{this._ClassName = value;}
        get{return this._ClassName;}
    }

    public string OrdNum
    {
        set{this._OrdNum = value;}
        get{return this._OrdNum;}
    }

    public int UserId
    {
        set{this._UserId = value;}
        get{return this._UserId;}
    }
    public string RtId
    {
        set{this._RtId = value;}
        get{return this._RtId;}
    }

    public bool RtQryOnly
    {
        set{this._RtQryOnly = value;}
        get{return this._RtQryOnly;}
    }

    public int QryId
    {
        set{this._QryId = value;}
        get{return this._QryId;}
    }

    public string FuncNo
    {
        set{this._FuncNo = value;}
        get{return this._FuncNo;}
    }

    public string FuncName
    {
        set{this._FuncName = value;}
        get{return this._FuncName;}
    }

    public string Icon
    {
        set{this._Icon = value;}
        get{return this._Icon;}
    }

    public string FullName
    {
        set{this._FullName = value;}
        get{return this._FullName;}
    }

    public int FuncId
    {
        set{this._FuncId = value;}
        get{return this._FuncId;}
    }

    public int LinkType
    {
        set{this._LinkType = value;}
        get{return this._LinkType;}
    }
    public string LinkId
    {
        set{this._LinkId = value;}
        get{return this._LinkId;}
    }

    public string LinkName
    {
        set{this._LinkName = value;}
        get{return this._LinkName;}
    }
    public int OpType
    {
        set{this._OpType = value;}
        get{return this._OpType;}
    }

    public int Version 
    {
        set{this._Version = value;}
        get{return this._Version;}
    }

    public int FormList
    {
        set{this._FormList = value;}
        get{return this._FormList;}
    }

    public string Path
    {
        set{this._Path = value;}
        get{return this._Path;}
    }

    public int MpId
    {
        set{this._MpId = value;}
        get{return this._MpId;}
    }

    public bool Enable
    {
        set{this._Enable = value;}
        get{return this._Enable;}
    }
    public bool DirectFill
    {
        set{this._DirectFill = value;}
        get{return this._DirectFill;}
    }
    public string DirectFillName
    {
        set{this._DirectFillName = value;}
        get{return this._DirectFillName;}
    }

    /// <summary>
    /// Reads and writes _w directly, so it returns false on a new instance.
    /// </summary>
    public bool W
    {
        set { this._w = value; }
        get { return this._w; }
    }

    //是否外部链接
    public bool IsOuterLink
    {
        set { this._IsOuterLink = value; }
        get { return this._IsOuterLink; }
    }

    //链接用户id
    public int LinkUserId
    {
        set { this._LinkUserId = value; }
        get { return this._LinkUserId; }
    }
    //专门用于存储登陆用户的名称
    public string LinkUserName
    {
        set { this._LinkUserName = value; }
        get { return this._LinkUserName; }
    }


    /// <summary>
    /// 文号编辑盖章类型
    /// </summary>
    public CESEnum_WaterMarkingUseType WaterMarkingUseType
    {
        set { this._WaterMarkingUseType = value; }
        get { return this._WaterMarkingUseType; }
    }
    /// <summary>
    /// 文号使用范围
    /// </summary>
    public string WaterMarkingUseRange
    {
        set { this._WaterMarkingUseRange = value; }
        get { return this._WaterMarkingUseRange; }
    }
    /// <summary>
    /// 文号打印参数
    /// </summary>
    public string PrtCfg
    {
        set { this._PrtCfg = value; }
        get { return this._PrtCfg; }
    }
    /// <summary>
    /// 文号图标
    /// </summary>
    public string IconProp
    {
        set { this._IconProp = value; }
        get { return this._IconProp; }
    }
    /// <summary>
    /// 组件版权标识
    /// </summary>
    public string Grp
    {
        set { this._Grp = value; }
        get { return this._Grp; }
    }
}

/// <summary>
/// A smaller record whose five properties share names with MbFuncInfo's FuncId, FuncName, LinkType,
/// LinkId and ClassId. No copying between the two types happens here, so any mapping must set each
/// value by hand.
/// </summary>
public class MbFuncClass
{
    int _FuncId;		//功能ID
    string _FuncName;	//功能名称
    int _LinkType;	//关联对象类型
    string _LinkId;	//关联对象标识
    int _ClassId;			//菜单类型

    public int FuncId
    {
        set { this._FuncId = value; }
        get { return this._FuncId; }
    }

    public string FuncName
    {
        set { this._FuncName = value; }
        get { return this._FuncName; }
    }

    public int LinkType
    {
        set { this._LinkType = value; }
        get { return this._LinkType; }
    }

    public string LinkId
    {
        set { this._LinkId = value; }
        get { return this._LinkId; }
    }

    /// <summary>
    /// Like every int property in both classes, this returns 0 until assigned.
    /// </summary>
    public int ClassId
    {
        set { this._ClassId = value; }
        get { return this._ClassId; }
    }
}
