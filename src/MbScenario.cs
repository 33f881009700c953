/*
 * Holds a scenario's settings together with its page and range lists as a plain data object. Each
 * property only reads and writes its own private backing field, with no checks or logic.
 */
using System.Collections.Generic;
using System.Web;

/// <summary>
/// 模板定义相关模型定义
/// </summary>

public class MbScenario
{
    private int _scenarioId;
    private int _funcId;
    private Enum_ScenarioType _type;
    private Enum_ScenarioShowType _showType;
    private Enum_ScenarioLayout _layout;
    private int _tId;
    private int _state;
    private string _funcName;
    private string _linkId;
    private int _linkType;
    private string _actionBar;
    /// <summary>
    /// Neither list is created here, so PageList and RangeList stay null until a caller assigns
    /// them.
    /// </summary>
    private List<MbPage> _pageList;
    private List<MbRange> _rangeList;

    public int ScenarioId { get => _scenarioId; set => _scenarioId = value; }
    public int FuncId { get => _funcId; set => _funcId = value; }
    /// <summary>
    /// The property is named ScenarioType, although its backing field is _type.
    /// </summary>
    public Enum_ScenarioType ScenarioType { get => _type; set => _type = value; }
    public Enum_ScenarioShowType ShowType { get => _showType; set => _showType = value; }
    public Enum_ScenarioLayout Layout { get => _layout; set => _layout = value; }
    public int TId { get => _tId; set => _tId = value; }
    public int State { get => _state; set => _state = value; }
    public string FuncName { get => _funcName; set => _funcName = value; }
    public string LinkId { get => _linkId; set => _linkId = value; }
    public int LinkType { get => _linkType; set => _linkType = value; }
    public string ActionBar { get => _actionBar; set => _actionBar = value; }
    public List<MbPage> PageList { get => _pageList; set => _pageList = value; }
    public List<MbRange> RangeList { get => _rangeList; set => _rangeList = value; }
}
