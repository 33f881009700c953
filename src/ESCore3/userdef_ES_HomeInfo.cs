using System;
using System.Collections;
using System.Collections.Generic;
using ESCore3;

namespace ESCore3

{
	/// <summary>
	/// As a [Serializable] type, its field names and types make up the serialized form. Renaming or
	/// retyping a field changes that form.
	/// </summary>
	[Serializable]
	public class CESType_UserOption
	{
		//系统功能
        /** 1-Type:Int32     缺省值:0
		 移动方式   @see CESEnum_MoveDirect*/
		public int MoveDirect;

        /** 1-Type:Boolean     缺省值:False
		 时间管理以办理时间为首要管理目的。*/
		public bool TimeOnWork;

        /** 1-Type:Boolean     缺省值:False
		 时间管理以汇报时间为首要管理目的。*/
		public bool TimeOnReport;

        /// <summary>是否禁止用户修改密码 </summary>
        public bool PwdNoChange;	
        
		//单据快捷
        /// <summary>
        /// 允许快捷方式快速启动单据
        /// </summary>
        public bool WaQuicken;

        //多登录控制
        /** 1-Type:Boolean     缺省值:False
		 当前用户多地同时登录时，终止先前登录地用户并允许本次登录*/
		public bool ExitOnNewLogin;   

		//待办页面 


        /** 1-Type:Int32     缺省值:0
		 完成标准 @see CESEnum_ShowDoneWi*/
        public CESEnum_ShowDoneWi ShowDoneWi;

        /** 1-Type:Int32     缺省值:0
		 完成时间范围,与WiDateUnit 配合使用。*/
		public int WiDateNum;

        /** 1-Type:Int32     缺省值:0
		 完成时间单位,与WiDateNum 配合使用。
@see CESEnum_TimeUnit*/
		public CESEnum_TimeUnit WiDateUnit;

        /** 1-Type:Int32     缺省值:0
		 待办缺省显示排序字段*/
		public int TodoOrderBy;

        /** 1-Type:Int32     缺省值:0
		 待办列表排序方式，0 升序 ，1 降序 表示*/
		public int TodoOrd;


		//新导航系统

        /** 1-Type:Int32
		 缺省的杯具图名. @see CESEnum_System_Banner*/
        public int DftBanner;

        /** 1-Type:String     1~100字符长度
		 主导航区在首页模式下对应的链接交互区的标题。*/
		public string PrimaryTitle;

        /** 1-Type:Int32
		 主导航区在首页模式下对应的链接交互区的内容类型。
【@ESCore3.CESEnum_UserContentType】*/
		public CESEnum_UserContentType PrimaryContentType;

        /** 1-Type:Int32     缺省值:0
		 主导航区在首页模式下对应的链接交互区的内容。
根据内容类型的要求赋一个id值。*/
		public int PrimaryContent;

        /** 1-Type:String
		 辅助导航区在首页模式下对应的链接交互区的标题。*/
		public string AssistantTitle;

        /** 1-Type:Int32
		 辅助导航区在首页模式下对应的链接交互区的内容类型。
【@ESCore3.CESEnum_UserContentType】*/
		public CESEnum_UserContentType AssistantContentType;

        /** 1-Type:Int32     缺省值:0
		 辅助导航区在首页模式下对应的链接交互区的内容。
视乎内容类型赋一个对应的值。*/
		public int AssistantContent;

        //主页链接区

        /** 1-Type:Boolean     缺省值:False
		 是否显示离线填报的入口,*/
		public bool ShowOffLineFillIn;

        /** 1-Type:Boolean     缺省值:False
		 是否显示web快捷填报的入口*/
		public bool ShowQuickFillInWeb;

        /** 1-Type:Int32     缺省值:0
		 @see CESEnum_MbFirstPage*/
		public CESEnum_MbFirstPage MbFirstPage;

        /** 1-Type:String     缺省值:
		 基础资源代码*/
		public string DftRtId = "";

        /** 1-Type:Int32     缺省值:1
		 默认启动窗口*/
		public int DftWin = 1;


		//表单界面


        /** 1-Type:Boolean     缺省值:True
		 识别表单上的全部标明为日期时间的字段，为他们添加日期快捷填充控件。 */
		public bool UseDateObj = true;

        /** 1-Type:Boolean     缺省值:True
		 识别表单上的全部标明为部门、机构、人员、岗位等类型的文本字段。 
为他们添加机构树辅助选择控件。*/
		public bool UseTreeObj = true;

        /** 1-Type:Boolean     缺省值:True
		 识别表单上的全部标明为日期时间的字段。 
为他们添加小日历控件。*/
		public bool UsePicObj = true;

        /** 1-Type:String     缺省值:
		 表单工具栏临时性展开/收起菜单标题（无配置项）*/
		public string ShowField = "";

        /** 1-Type:Boolean     缺省值:True
		 显示表单名，数据管理器要显示部门字段等*/
		public bool QryAutoFill = true;


		//数据交互Tab页


        /** 1-Type:Boolean     缺省值:True
		 显示在表单填报页面的时候，允许  不同输入项的选项相互影响。  
设为FALSE可以关闭此功能*/
		public bool MultiPage = true;

        /** 1-Type:Int32     缺省值:50
		 每面显示记录数不足时自动载入记录*/
		public int PageSize = 50;

        /** 1-Type:String     缺省值:*/
		public string DataOption = "";



		//链接区的控制开关


        /** 1-Type:Boolean     缺省值:True
		 是否显示主页内容*/
		public bool DisplayHomePage = true;

        /** 1-Type:Boolean     缺省值:True
		 主页是否显示title 栏*/
		public bool DisplayTitleBar = true;

        /** 1-Type:Boolean     缺省值:True
		 链接区是否允许固定*/
		public bool DisplayAssistant = true;

        /** 1-Type:Boolean     缺省值:True
		 电子档案是否显示卷宗子卷信息*/
		public bool ShowSubDirFile = true;

        /** 1-Type:Boolean     缺省值:True
		 主页是否显示最近使用*/
		public bool ShowRecentUse = true;

        /** 1-Type:Int32     缺省值:10
		 主页最近使用记录条数*/
		public int RecentUseNum = 10;

        /** 1-Type:Boolean     缺省值:True
		 主页显示链接区待办信息开关*/
		public bool ShowTodo = true;

        /** 1-Type:Boolean     缺省值:True
		 主页显示链接区进行中信息开关*/
		public bool ShowDoing = true;

        /** 1-Type:String     缺省值:
		 资源管理器电子档案表格界面宽度记录（无配置项）*/
		public string GridStyle = "";

        /** 1-Type:Boolean     缺省值:True
		 窗口消息提醒服务有效阀门*/
		public bool CloseBookAutoRefresh = true;


		//消息提醒发送方式
        /** 1-Type:Boolean     缺省值:False
		 待办直接邮件发送到授权绗地址*/
		public bool NoticeByMail;

        /** 1-Type:Boolean     缺省值:False
		 待办直接手机短信发送到授权绗手机*/
		public bool NoticeBySm;

        /** 1-Type:Boolean     缺省值:False
		 待办直接发送到im 系统*/
		public bool NoticeByIm;
    }

	/*信息分片：外设*/
	public class CESType_UserOuterInfo
	{
		/// <summary>
		/// Every field starts as "", so none of them is null unless a caller assigns null.
		/// </summary>
		public string Company = "";
		public string Address = "";
		public string Zipcode = "";
		public string Telephone = "";
	}
	/*部门管理信息*/
	public class CESType_UserManager
	{
		/**
		 审批人类型. @see CESEnum_MgrType*/
		public CESEnum_MgrType MgrType;

		/**
		 通过岗位来了解，该人员的管理对象.*/
		public int RoleId;

		/**
		 通过机构来了解，该人员的管理对象.*/
		public int DeptId;

		/**
		 通过指定人员来了解，该人员的管理对象.*/
		public int MgrId;
	}

	/// <summary>
	/// Both the keys and the values in List are untyped objects.
	/// </summary>
	public class CESType_UserAddProp
	{
		public int UserId;

		/// <summary>
		/// List is created with the object, so it is never null unless it is reassigned.
		/// </summary>
		public Hashtable List = new Hashtable();
	}



}
namespace ESCore3
{
    /// <summary>
    /// Every permission flag defaults to false, so a new instance grants nothing until its flags
    /// are set. ObjName starts as "", not null.
    /// </summary>
    public class UserAuth
    {

        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId;
        /// <summary>
        /// 对象类型
        /// </summary>
        public CESEnum_objType ObjType;
        /// <summary>
        /// 允许读
        /// </summary>
        public bool R;
        /// <summary>
        /// 允许增
        /// </summary>
        public bool C;
        /// <summary>
        /// 允许改
        /// </summary>
        public bool U;
        /// <summary>
        /// 允许删
        /// </summary>
        public bool D;
        /// <summary>
        /// 导出
        /// </summary>
        public bool Export;
        /// <summary>
        /// 打印
        /// </summary>
        public bool Prt;
        /// <summary>
        /// 允许本地存储
        /// </summary>
        public bool SaveLocal;
        /// <summary>
        /// 是否已经加锁（占用）
        /// </summary>
        public bool CanLock;
        /// <summary>
        /// 是否已经可以解锁（占用）
        /// </summary>
        public bool CanUnlock ;
        /// <summary>
        /// 观看流程历史轨迹
        /// </summary>
        public bool CanWatchWfProc;
        /// <summary>
        /// 是否授予编辑Word的权限
        /// </summary>
        public bool CreateWord;
        /// <summary>
        /// 名称
        /// </summary>
        public string ObjName = "";

    }
    /// <summary>
    /// This adds no members, and all list behavior comes from BOList.
    /// </summary>
    public class UserAuths : BOList<UserAuth>
    {
        public UserAuths()
        {
 
        }
    }

 }

namespace ESCore3
{
    /// <summary>
    /// Alias and GrpName start as "", so a contact without an alias or group still has non-null
    /// strings.
    /// </summary>
    public class ImUserContact
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserId;
        /// <summary>
        /// 对方的用户Id
        /// </summary>
        public int ContactId;
        /// <summary>
        /// 联系人的自定义姓名。
        /// </summary>
        public string Alias = "";
        /// <summary>
        /// 分组名
        /// </summary>
        public string GrpName = "";

    }
    /// <summary>
    /// This adds no members, and all list behavior comes from BOList.
    /// </summary>
    public class ImUserContacts : BOList<ImUserContact>
    {
        public ImUserContacts()
        {

        }
    }

}
