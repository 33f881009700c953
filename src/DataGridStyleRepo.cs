/*
 * Stores grid styles in the ES_WebStyle table of the ESSystem database, where the row with Flag 1
 * is the style in use. Init_ declares the columns, and FillValues and ReadValues map a
 * DataGridStyle to and from a main-table row. Save finds the active row and either overwrites it
 * or, when it is built in, clears its active mark and inserts a new row named defineSelf. ToResume
 * deletes the non-built-in rows and marks the built-in rows active again. Each public call first
 * clears filters and staged values left by the previous call.
 */
using System;
using ObraVan;



public class DataGridStyleRepo : BOSet
{
    public DataGridStyleRepo()
        : base()
    {
        Init_();
    }
    /// <summary>
    /// Forces the database to ESSystem, the same one Init_ names for the main table, then connects
    /// through the base class with the other arguments unchanged.
    /// </summary>
    public void Connect(CESTypeConnState st, string otherDB = "", string localDbKey = "")
    {
        CESTypeConnState newState = st;
        newState.db = "ESSystem";
        base.Connect(newState, otherDB, localDbKey);
    }
    /// <summary>
    /// Declares the ES_WebStyle columns; the column names here must match the ones FillValues
    /// writes and ReadValues reads.
    /// </summary>
    protected override void Init_()
    {
        this.SetMainTable("ES_WebStyle", "", "", "", "", "ESSystem");
        // sId is the row key that Save reads back from the active row and SaveAsNew fills from the
        // system id generator.
        this.AddFldInMain("sId", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("sName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("builtIn", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitBackColor", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitFontColor", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitFontName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitFontSize", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitBold", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitItalic", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitOverLine", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitUnderLine", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitStrikeout", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        // TitHeight is stored as text of up to 20 characters while ClnHeight is an integer, so
        // ReadValues has to convert TitHeight with int.Parse.
        this.AddFldInMain("TitHeight", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("TitClrj", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnBackColor", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnFontColor", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnFontName", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnFontSize", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnBold", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnItalic", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnOverline", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnUnderline", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnStrikeout", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnHeight", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnClrj", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnStyleFlag", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("GridWidthFlag", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("GridRowNum", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("Flag", ESDataTypes.Int, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnTurnOne", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnTurnTwo", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnSelect", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("ClnOver", ESDataTypes.Varchar, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true);
        this.AddFldInMain("UpdTime", ESDataTypes.DateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true);
    }
    /// <summary>
    /// Both hooks are empty; values are mapped by FillValues and ReadValues instead.
    /// </summary>
    protected override void GetBO_()
    {
    }
    protected override void SetBO_()
    {
    }
    /// <summary>
    /// Stages every style property into the given row, writing each bool as 1 or 0. builtIn is
    /// always written as 0 and Flag as 1, so a row staged here is a user-defined style marked
    /// active, which Save relies on when it adds or overwrites the active row.
    /// </summary>
    private void FillValues(DataGridStyle style, int row = 0)
    {
        // OldId goes in as the key's old value alongside the new Id, in the same
        // value-then-old-value form used for builtIn below.
        MainTable.SetFldValue("sId", style.Id, style.OldId, row);
        MainTable.SetFldValue("sName", style.Name, row);

        MainTable.SetFldValue("builtIn", 0, 0, row);
        MainTable.SetFldValue("TitBackColor", style.TitBackColor, row);
        MainTable.SetFldValue("TitFontColor", style.TitFontColor, row);
        MainTable.SetFldValue("TitFontName", style.TitFontName, row);
        MainTable.SetFldValue("TitFontSize", style.TitFontSize, row);
        MainTable.SetFldValue("TitBold", style.TitBold ? 1 : 0, row);
        MainTable.SetFldValue("TitItalic", style.TitItalic ? 1 : 0, row);
        MainTable.SetFldValue("TitOverLine", style.TitOverLine ? 1 : 0, row);
        MainTable.SetFldValue("TitUnderLine", style.TitUnderLine ? 1 : 0, row);
        MainTable.SetFldValue("TitStrikeout", style.TitStrikeout ? 1 : 0, row);
        MainTable.SetFldValue("TitHeight", style.TitHeight, row);
        MainTable.SetFldValue("TitClrj", style.TitClrj, row);
        MainTable.SetFldValue("ClnBackColor", style.CInBackColor, row);
        MainTable.SetFldValue("ClnFontColor", style.CInFontColor, row);
        MainTable.SetFldValue("ClnFontName", style.CInFontName, row);
        MainTable.SetFldValue("ClnFontSize", style.CInFontSize, row);
        MainTable.SetFldValue("ClnBold", style.CInBold ? 1 : 0, row);
        MainTable.SetFldValue("ClnItalic", style.CInItalic ? 1 : 0, row);
        MainTable.SetFldValue("ClnOverline", style.CInOverline ? 1 : 0, row);
        MainTable.SetFldValue("ClnUnderline", style.CInUnderline ? 1 : 0, row);
        MainTable.SetFldValue("ClnStrikeout", style.CInStrikeout ? 1 : 0, row);
        MainTable.SetFldValue("ClnHeight", style.CInHeight, row);
        MainTable.SetFldValue("ClnClrj", style.CInClrj, row);
        MainTable.SetFldValue("ClnStyleFlag", style.CInStyleFlag, row);
        MainTable.SetFldValue("GridWidthFlag", style.CInWidthFlag, row);
        MainTable.SetFldValue("GridRowNum", style.CInRowNum, row);
        // Flag 1 is the marker that Save and ReturnValue filter on to find the active style.
        MainTable.SetFldValue("Flag", 1, row);
        MainTable.SetFldValue("ClnTurnOne", style.CInTurnOne, row);
        MainTable.SetFldValue("ClnTurnTwo", style.CInTurnTwo, row);
        MainTable.SetFldValue("ClnSelect", style.CInSelect, row);
        MainTable.SetFldValue("ClnOver", style.CInOver, row);
    }
    /// <summary>
    /// Builds a DataGridStyle from the given row; any nonzero integer in a bool column reads as
    /// true, so a stored 2 in TitBold gives true. ExistsInDB is set and OldId copies Id, so passing
    /// the result back through FillValues targets the same stored key.
    /// </summary>
    private DataGridStyle ReadValues(int row = 0)
    {
        DataGridStyle r = new DataGridStyle();
        r.Id = MainTable.GetFldValue<int>("sId", row);
        r.ExistsInDB = true;
        r.OldId = r.Id;
        r.Name = MainTable.GetFldValue<string>("sName", row);
        r.TitBackColor = MainTable.GetFldValue<string>("TitBackColor", row);
        r.TitFontColor = MainTable.GetFldValue<string>("TitFontColor", row);
        r.TitFontSize = MainTable.GetFldValue<int>("TitFontSize", row);
        r.TitFontName = MainTable.GetFldValue<string>("TitFontName", row);
        r.TitBold = MainTable.GetFldValue<int>("TitBold", row) == 0 ? false : true;
        r.TitItalic = MainTable.GetFldValue<int>("TitItalic", row) == 0 ? false : true;
        r.TitOverLine = MainTable.GetFldValue<int>("TitOverLine", row) == 0 ? false : true;
        r.TitUnderLine = MainTable.GetFldValue<int>("TitUnderLine", row) == 0 ? false : true;
        r.TitStrikeout = MainTable.GetFldValue<int>("TitStrikeout", row) == 0 ? false : true;
        // Empty or missing TitHeight text becomes 0, and text such as "24" parses to 24; text that
        // is not a whole number makes int.Parse throw, which ReturnValue catches and turns into a
        // null result.
        r.TitHeight = string.IsNullOrEmpty(MainTable.GetFldValue<string>("TitHeight", row))?0:int.Parse(MainTable.GetFldValue<string>("TitHeight", row));
        r.TitClrj = MainTable.GetFldValue<int>("TitClrj", row);
        r.CInBackColor = MainTable.GetFldValue<string>("ClnBackColor", row);
        r.CInFontColor = MainTable.GetFldValue<string>("ClnFontColor", row);
        r.CInFontSize = MainTable.GetFldValue<int>("ClnFontSize", row);
        r.CInFontName = MainTable.GetFldValue<string>("ClnFontName", row);
        r.CInBold = MainTable.GetFldValue<int>("ClnBold", row) == 0 ? false : true;
        r.CInItalic = MainTable.GetFldValue<int>("ClnItalic", row) == 0 ? false : true;
        r.CInOverline = MainTable.GetFldValue<int>("ClnOverline", row) == 0 ? false : true;
        r.CInUnderline = MainTable.GetFldValue<int>("ClnUnderline", row) == 0 ? false : true;
        r.CInStrikeout = MainTable.GetFldValue<int>("ClnStrikeout", row) == 0 ? false : true;
        r.CInHeight = MainTable.GetFldValue<int>("ClnHeight", row);
        r.CInClrj = MainTable.GetFldValue<int>("ClnClrj", row);
        r.CInStyleFlag = MainTable.GetFldValue<int>("ClnStyleFlag", row);
        r.CInWidthFlag = MainTable.GetFldValue<int>("GridWidthFlag", row);
        r.CInRowNum = MainTable.GetFldValue<int>("GridRowNum", row);
        r.CInTurnOne = MainTable.GetFldValue<string>("ClnTurnOne", row);
        r.CInTurnTwo = MainTable.GetFldValue<string>("ClnTurnTwo", row);
        r.CInSelect = MainTable.GetFldValue<string>("ClnSelect", row);
        r.CInOver = MainTable.GetFldValue<string>("ClnOver", row);
        return r;
    }
    /// <summary>
    /// Saves the style as the active one and returns true only after the log entry and the commit
    /// succeed; any failure is recorded through SetErr and gives false. The style argument is
    /// changed in place: its Name always becomes defineSelf, and its Id becomes either the active
    /// row's key or a newly allocated one. An active row must exist, otherwise error 33400 is
    /// raised.
    /// </summary>
    public bool Save(DataGridStyle style)
    {
        bool bRet = false;
        try
        {
            // Filters and staged values from an earlier call would otherwise narrow or alter the
            // Flag lookup below.
            ClearFilter();
            ClearValues();                        
            BeginTrans(ref bRet);
            //查出当前默认启用风格，然后停用
            MainTable.SetFilter("Flag", 1); 
            if (!MainTable.GetOne(""))
            {
                ThrowError(MainTable.ErrInfo);
            }
            // GetOne can succeed yet find nothing, so an empty result is checked separately and
            // reported as message 33400.
            if (MainTable.RecordNum == 0)
            {
                ThrowError(33400);
            }
            // Chooses the path: 1 means the active style is built in and must be kept, so a copy
            // is added; any other value means the active row is already user-defined and is
            // overwritten.
            int builtIn = MainTable.GetFldValue<int>("builtIn", 0);
            
            //如果是内置风格，另存为自定义风格，使用defineSelf来修改原来保存的
            if (builtIn == 1)
            {               
                style.Name = "defineSelf";
                if (!SaveAsNew(style))
                {
                    // Returning here still runs the finally block, so EndTrans closes the
                    // transaction opened above.
                    return false;
                }
            }
            else
            {
                // Taking the key from the active row makes UpdateExisting overwrite that row,
                // whatever Id the caller passed.
                style.Id = MainTable.GetFldValue<int>("SId", 0);
                style.OldId = style.Id;
                style.Name = "defineSelf";
                if (!UpdateExisting(style))
                {
                    return false;
                }
            }
           
            //写入系统日志
            ESSysLogRepo logRepo = new ESSysLogRepo();
            logRepo.Connect(m_oDba);
            logRepo.JoinTrans(this);
            ESLogItem item = new ESLogItem(ESMsg.GetMsg(33401), ESMsg.GetMsg(33401), CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            if (!logRepo.Add(item))
            {
                ThrowError(logRepo.ErrInfo);
            }
            return CommitTrans(ref bRet);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(bRet);
        }
    }
    /// <summary>
    /// Loads the row marked Flag 1 and maps row 0 into a new DataGridStyle; a failed read or a
    /// conversion error is recorded with SetErr and gives null.
    /// </summary>
    public DataGridStyle ReturnValue()
    {
        try
        {
            ClearValues();
            ClearFilter();
            MainTable.SetFilter("Flag", 1);
            if (!MainTable.GetOne(""))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return ReadValues(0);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return null;
        }

    }
    /// <summary>
    /// Called by Save while its transaction is open, and begins and ends its own transaction around
    /// two writes. First it clears the active mark on the current row. Then it allocates one new
    /// SysIdWebStyle id, stages the style through FillValues with Flag 1 and builtIn 0, and inserts
    /// it.
    /// </summary>
    private bool SaveAsNew(DataGridStyle style)
    {
        bool bRet = false;
        try
        {
            ClearFilter();
            ClearValues();
            BeginTrans(ref bRet);
            // Stages Flag 0 with old value 1 and writes it back by the Flag column, which clears
            // the active mark from the row that currently holds it.
            MainTable.SetFldValue("Flag", 0, 1, 0);
            if (!MainTable.Update2DB(-1, "Flag", "Flag"))
            {
                ThrowError(MainTable.ErrInfo);
            }
             
            // Reset again so the Flag staging above does not carry into the insert.
            ClearFilter();
            ClearValues();
                style.Id = DBHelper.GetSysId(m_oDba, CESEnum_SysId.SysIdWebStyle, 1);
                FillValues(style, 0);
                if (!MainTable.Add2DB())
                {
                    ThrowError(MainTable.ErrInfo);
                }
                
                // Runs the style's post-save hook only after the insert has succeeded.
                style.altSaveFrom_();
                                     
            return CommitTrans(ref bRet);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally {
            EndTrans(bRet);
        }
    }
    /// <summary>
    /// Overwrites the stored row with the staged style. Save sets Id and OldId to the active row's
    /// key beforehand, so the update targets that row, and FillValues keeps builtIn at 0 and Flag
    /// at 1.
    /// </summary>
    private bool UpdateExisting(DataGridStyle style)
    {
        bool bRet = false;
        try
        {
            ClearFilter();
            ClearValues();
            BeginTrans(ref bRet);
            FillValues(style, 0);
            if (!MainTable.Update2DB(-1, "builtIn", ""))
            {
                ThrowError(MainTable.ErrInfo);
            }
            return CommitTrans(ref bRet);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
    }
    /// <summary>
    /// Restores the default styles in one transaction: it deletes the user-defined rows, marks the
    /// built-in rows active again and logs message 33405. If any step fails, it records the error
    /// and returns false.
    /// </summary>
    public bool ToResume()
    {
        bool bRet = false;
        try
        {
            ClearFilter();
            
            ClearValues();

            BeginTrans(ref bRet);
            //删除内置风格之外的所有数据
            MainTable.SetFilter("builtIn", 0);
            if(!MainTable.Delete())
            {
                ThrowError(MainTable.ErrInfo);
            }
            // Clears the delete filter so it does not restrict the update that follows.
            ClearValues();
            ClearFilter();
            // Stages builtIn 1 with old value 1 and Flag 1, then writes Flag by the builtIn
            // column, which puts the active mark on the built-in rows.
            MainTable.SetFldValue("builtIn", 1, 1, 0);
            MainTable.SetFldValue("Flag", 1, 0);
            if (!MainTable.Update2DB(-1, "builtIn", "Flag"))
            {
                ThrowError(MainTable.ErrInfo);
            }
            //写入系统日志
            ESSysLogRepo logRepo = new ESSysLogRepo();
            logRepo.Connect(m_oDba);
            logRepo.JoinTrans(this);
            ESLogItem item = new ESLogItem(ESMsg.GetMsg(33405), ESMsg.GetMsg(33405), 
                CESEnum_AppNo.ExcelClient, CESEnum_LogType.UserOperation);
            if (!logRepo.Add(item))
            {
                ThrowError(logRepo.ErrInfo);
            }
            return CommitTrans(ref bRet);
        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        finally
        {
            EndTrans(bRet);
        }
    }
}
