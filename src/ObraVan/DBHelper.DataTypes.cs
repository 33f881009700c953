using System;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The column data type of a base type: numbers with decimals are doubles, without them ints.</summary>
        public static ESDataTypes BaseType2DataType(CESEnum_BaseType baseType, int len = 0, int dec = 0)
        {
            switch (baseType)
            {
                case CESEnum_BaseType.esBaseTypeNum: return dec > 0 ? ESDataTypes.Double : ESDataTypes.Int;
                case CESEnum_BaseType.esBaseTypeDate: return ESDataTypes.DateTime;
                case CESEnum_BaseType.esBaseTypeNText: return ESDataTypes.Text;
                default: return ESDataTypes.String;
            }
        }

        /// <summary>The data type of a value compared in a condition on a field of the base type: any number may have decimals.</summary>
        public static ESDataTypes ConvertExpType2DataType(CESEnum_BaseType baseType) =>
            baseType == CESEnum_BaseType.esBaseTypeNum ? ESDataTypes.Double : BaseType2DataType(baseType);

        /// <summary>Whether the accessor's database takes part in synchronisation (its ES_SyncSetting row in ESSystem uses sync).</summary>
        public static bool IsSyncDb(IDBAccessor dba)
        {
            var p = new cESParams();
            p.SetText(0, "DB", dba.db ?? "");
            IESRecordset rs = dba.ExecQuery("select count(*) from ESSystem..ES_SyncSetting where lower(DB)=lower(?) and UseSync=1", p);
            return rs != null && !rs.eof && rs.get_fieldsInt(0) > 0;
        }

        /// <summary>
        /// Fills the system variables auto numbers are made from: the user (userId, else the user of
        /// session sesId, else the logged-in one) with the department and organisation it belongs
        /// to, and the database server's date and time. False when the user is not found.
        /// </summary>
        public static bool GetSysVar(ref CESType_SysVar sv, IDBAccessor dba, CESTypeConnState st, string sesId, int userId = 0)
        {
            if (sv == null) sv = new CESType_SysVar();
            var p = new cESParams();
            if (userId == 0 && !string.IsNullOrEmpty(sesId))
            {
                p.SetText(0, "SesId", sesId);
                IESRecordset ses = dba.ExecQuery("select UserId from ESSystem..ES_SesLog where SesId=?", p);
                if (ses != null && !ses.eof) userId = ses.get_fieldsInt(0);
            }
            if (userId == 0) userId = st.loginInfo.userId;
            p = new cESParams();
            p.SetInt(0, "UserId", userId);
            IESRecordset rs = dba.ExecQuery("select u.UserId, u.UserLogin, u.UserName, u.DispName, d.DeptNo, d.DeptName, d.DispName as DeptDispName,"
                + " d.FullName as DeptFullName, o.OrgNo, o.OrgName, g.DispName as OrgDispName, o.OrgFullName, getdate() as Now"
                + " from ES_User u left join ES_Dept d on d.DeptId = u.DeptId left join ES_v_DeptOrg o on o.DeptId = u.DeptId"
                + " left join ES_Dept g on g.DeptId = o.OrgId where u.UserId=?", p);
            if (rs == null || rs.eof) return false;
            sv.UserId = rs.get_fieldsInt("UserId");
            sv.UserLogin = rs.get_fieldsText("UserLogin");
            sv.UserName = rs.get_fieldsText("UserName");
            sv.UserDispName = rs.get_fieldsText("DispName");
            sv.DeptNo = rs.get_fieldsText("DeptNo");
            sv.DeptName = rs.get_fieldsText("DeptName");
            sv.DeptDispName = rs.get_fieldsText("DeptDispName");
            sv.DeptFullName = rs.get_fieldsText("DeptFullName");
            sv.OrgNo = rs.get_fieldsText("OrgNo");
            sv.OrgName = rs.get_fieldsText("OrgName");
            sv.OrgDispName = rs.get_fieldsText("OrgDispName");
            sv.OrgFullName = rs.get_fieldsText("OrgFullName");
            sv.CurrentTime = rs.get_fieldsDate("Now");
            sv.CurrentDate = sv.CurrentTime.Date;
            return true;
        }
    }
}
