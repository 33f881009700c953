/*
 * Stores a flow diagram (a map with nodes, connecting lines, a background image and an XML shape
 * spec) in three sub-tables of a business-object repository, and loads it back. Saving goes
 * through SetMap: the base object goes through _SetBO0, then SetMapData fills the ES_FuncMap row,
 * gives every node a fresh id through SetNode, and only then resolves each line's node ids by
 * graphic key before SetLine writes it. Reading reverses this through ReadMap, ReadNode and
 * ReadLine, moving stored images into the working directory and writing their local paths into the
 * spec XML. Add, Update, UpdateProp and Delete each wrap their work in one transaction, and
 * MakeParam expands placeholders and hash markers in a text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ObraVan;

public partial class cESM : BaseDBOperator
{
    /// <summary>
    /// Holds a sequence number and seven text slots, all starting as empty strings rather than
    /// null.
    /// </summary>
    class RowInfo
    {
        public int Seq;
        public string Text1 = "";
        public string Text2 = "";
        public string Text3 = "";
        public string Text4 = "";
        public string Text5 = "";
        public string Text6 = "";
        public string Text7 = "";
    }
    class NameValue
    {
        /// <summary>
        /// Resets both fields to empty strings, the same state a new instance starts in.
        /// </summary>
        public void Clear() { Name = ""; Value = ""; }
        public string Name = "";
        public string Value = "";
    }
    /// <summary>
    /// Holds five counters and a name; the counters start at zero.
    /// </summary>
    class CountInfo
    {
        public int Count1;
        public int Count2;
        public int Count3;
        public int Count4;
        public int Count5;
        public string Name = "";
    }
    /// <summary>
    /// Holds a sequence number and five text slots, each starting as an empty string.
    /// </summary>
    class EntryInfo
    {
        public int Seq;
        public string Text1 = "";
        public string Text2 = "";
        public string Text3 = "";
        public string Text4 = "";
        public string Text5 = "";
    }

    enum SaveStage { caseSave, uruleNewCase, dealWis, }
}

//节点
public class cESMapNode : BOItem
{
    /// <summary>
    /// SetNode overwrites this with a new id on every save, so it is not stable across saves.
    /// </summary>
    public int NodeId;
    /// <summary>
    /// Keeps the id the node had when loaded, and SetNode passes it next to the new NodeId.
    /// </summary>
    internal int OrigNodeId;
    public CESEnum_NodeOpType Op;
    public int ObjId;
    public int BannerObjId;
    /// <summary>
    /// Copies the current NodeId into OrigNodeId and marks the node as stored.
    /// </summary>
    internal override void __n517a53d11601961337305597 ()
{OrigNodeId = NodeId; ExistsInDB = true; }

    public string NodeName = "";
    public string PicPath = "";
    public string ObjName = "";
    public string BannerObjName = "";
    public string RunProg = "";
    public string ToUrl = "";
    public string GraNodeKey = "";
    public CESEnum_TextAlign TextAlign = CESEnum_TextAlign.alignLeft;
    public string Params = "";

    public string NodeStyle = "";
}

//节点列表
public class cESMapNodes : BOList<cESMapNode>
{
}

//连线
public class cESLine : BOItem
{
    /// <summary>
    /// SetMapData overwrites this with the map's base object id before the line is written.
    /// </summary>
    public int MapId;
    internal int OrigMapId;
    public int StartNodeId;
    public int EndNodeId;
    public int Style;
    /// <summary>
    /// Copies only MapId into OrigMapId; OrigLineKey is left alone here and is set in ReadLine.
    /// </summary>
    internal override void __n517a53d11601961337305597 ()
{OrigMapId = MapId; ExistsInDB = true; }

    public string LineKey = "";
    internal string OrigLineKey = "";
    /// <summary>
    /// Graphic keys of the end nodes; SetMapData matches them against node GraNodeKey values to
    /// fill StartNodeId and EndNodeId.
    /// </summary>
    public string StartNodeKey = "";
    public string EndNodeKey = "";

}

//连线列表
public class cESLines : BOList<cESLine>
{
}

//流程图纸
public class cESMap : BOItem
{
    public int MapId
    {
        get { return _mapId; }
        set { _mapId = value; }
    }
    private int _mapId;
    internal int OrigMapId
    {
        get { return _origMapId; }
        set { _origMapId = value; }
    }
    private int _origMapId;
    public string MapName
    {
        get { return _mapName; }
        set { _mapName = value; }
    }
    private string _mapName;
    public bool BuiltIn
    {
        get { return _builtIn; }
        set { _builtIn = value; }
    }
    private bool _builtIn;
    public string MapSpec
    {
        get { return _mapSpec; }
        set { _mapSpec = value; }
    }
    private string _mapSpec;
    public int BGColor
    {
        get { return _bgColor; }
        set { _bgColor = value; }
    }
    private int _bgColor = 0;
    public string BGImg
    {
        get { return _bgImg; }
        set { _bgImg = value; }
    }
    private string _bgImg = "";
    /// <summary>
    /// Layout defaults to Tile; it is stored as its integer value in BGImgLayout.
    /// </summary>
    public CESEnum_BGImgLayout BGImgLayout = CESEnum_BGImgLayout.Tile;
    XmlDocument _specDoc = new XmlDocument();
    public cESMapNodes Nodes = new cESMapNodes();
    public cBO BaseObj = new cBO();
    public cESLines Lines = new cESLines();

    /// <summary>
    /// Records the current map id and every node's id as their original values and marks the map as
    /// stored; lines are not touched.
    /// </summary>
    internal override void __n517a53d11601961337305597 ()
    {
        _origMapId = _mapId;
        ExistsInDB = true;
        foreach (var node in Nodes)
        {
            node.OrigNodeId = node.NodeId;
        }
    }
}

//流程图库
public class cESMapRepo : cBORepo
{
    /// <summary>
    /// Registers the header, node and line sub-tables with their fields and foreign keys; Set*,
    /// Read* and the public methods only use table and field names declared here.
    /// </summary>
    protected override void Init_()
    {
        base.Init_();
        // The map header is one-to-one with the main object; the foreign key below ties its mapId
        // to the main ObjId with cascade as the first action argument.
        AddSubTable("ES_FuncMap", "", "", "", true, BOSet.Enum_SaveAction.add_upd,BOSet.Enum_RelaType.One2One, "", "");
        AddFldInSub("ES_FuncMap", "mapId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "mapName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "mapSpec", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "builtIn", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "BGImg", ESDataTypes.esdtBinary, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "BGColor", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        
        AddFldInSub("ES_FuncMap", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_FuncMap", "BGImgLayout", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none,false,"",true,"",false,false,false);
        AddFk("ES_FuncMap", "ObjId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        // Nodes and lines are one-to-many children of ES_FuncMap, each linked on mapId with
        // cascade as the first action argument.
        AddSubTable("ES_MapNode", "ES_v_BOMapNode", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        AddFldInSub("ES_MapNode", "nodeId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "nodeName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 4000, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "mapId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "objId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "pic", ESDataTypes.esdtBinary, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "op", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "bannerObjId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "runProg", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "toUrl", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "graNodeKey", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "objName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "BannerObjName", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapNode", "Params", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 500, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFk("ES_FuncMap", "ES_MapNode", "mapId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);

        AddSubTable("ES_MapLine", "ES_v_LineAndMapNode", "", "", true, BOSet.Enum_SaveAction.add_upd, BOSet.Enum_RelaType.One2Many, "", "");
        // mapId and lineKey both take true as the seventh argument, matching ReadLine, which keeps
        // both OrigMapId and OrigLineKey.
        AddFldInSub("ES_MapLine", "mapId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "lineKey", ESDataTypes.esdtString, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 50, true, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "startNodeId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "endNodeId", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "style", ESDataTypes.esdtInteger, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "startNodeKey", ESDataTypes.esdtString, "", "", 50, false, CESEnum_SysId.none, true, "", true,"",false,false,false);
        AddFldInSub("ES_MapLine", "endNodeKey", ESDataTypes.esdtString, "", "", 50, false, CESEnum_SysId.none, true, "", true, "", false, false, false);
        AddFldInSub("ES_MapLine", "UpdTime", ESDataTypes.esdtDateTime, GetDisplayName(Enum_DispName.ES_HomeInfo_Id), "", 0, false, CESEnum_SysId.none, false, "", true, "", false, false, false);

        AddFk("ES_FuncMap", "ES_MapLine", "mapId", "mapId", BOSet.Enum_DelAction.cascade, BOSet.Enum_DelAction.none);
    }

    /// <summary>
    /// Full save: base object, header, all nodes and all lines.
    /// </summary>
    void SetMap(ref cESMap map) {
        _SetBO0(ref map.BaseObj);
        SetMapData(map);
    }

    /// <summary>
    /// Header-only save: base object plus map id and name, with no background, spec, nodes or
    /// lines.
    /// </summary>
    void SetMapProp(ref cESMap map) {
        _SetBO0(ref map.BaseObj);
        SetMapHeader(map);
    }

    void SetMapData(cESMap map)
    {
        var tbMap = SubTable("ES_FuncMap");
        // The header row's mapId is always the base object's ObjId, matching the ObjId/mapId
        // foreign key.
        map.MapId = map.BaseObj.ObjId;
        tbMap.SetFldValue("mapId", map.MapId, map.OrigMapId, 0);
        tbMap.SetFldValue("mapName", map.MapName);
        tbMap.SetFldValue("BGColor", map.BGColor);
        tbMap.SetFldValue("BGImg", map.BGImg);
        // The BGImg field holds the path; the file content is attached as a blob only when a path
        // is given.
        if (!string.IsNullOrEmpty(map.BGImg)) tbMap.SetFldBlob("BGImg", map.BGImg);
        tbMap.SetFldValue("BGImgLayout", (int)map.BGImgLayout);

        var spec = map.MapSpec;
        // The spec text is passed through DBHelper.EncryptSM4 with a fixed key string before
        // storage; ReadMap hands the stored text to DBHelper.fzg with the same key string.
        spec = DBHelper.EncryptSM4(spec, "SM4_KEY_PLACEHOLDER");
        tbMap.SetFldValue("mapSpec", spec);

        // Nodes must be written first: SetNode gives each node a new NodeId, and the line loop
        // below reads those ids.
        for (var i = 0; i < map.Nodes.Count; i++)
        {
            SetNode(map.MapId, map.Nodes[i], i);
        }
        for (var i = 0; i < map.Lines.Count; i++)
        {
            // Each line is re-parented to the current map id before its node ids are resolved.
            map.Lines[i].MapId = map.BaseObj.ObjId;
            var line = map.Lines[i];
            cESMapNode node;
            // Scans every node for each line; with duplicate graphic keys the last match wins, and
            // with no match the line keeps the ids it already had. Example: StartNodeKey "k1" and
            // a node with key "k1" and fresh id 501 give StartNodeId 501.
            for (var j = 0; j < map.Nodes.Count; j++)
            {
                node = map.Nodes[j];
                if (node.GraNodeKey == line.StartNodeKey)
                {
                    line.StartNodeId = node.NodeId;
                }
                if (node.GraNodeKey == line.EndNodeKey)
                {
                    line.EndNodeId = node.NodeId;
                }
            }
            SetLine(line, i);
        }
    }

    void SetMapHeader(cESMap map)
    {
        var tbMap = SubTable("ES_FuncMap");
        tbMap.SetFldValue("mapId", map.MapId, map.OrigMapId, 0);
        tbMap.SetFldValue("mapName", map.MapName);
    }

    /// <summary>
    /// Writes one node into row i of ES_MapNode under map bizId.
    /// </summary>
    void SetNode(int bizId, cESMapNode node, int i = 0)
    {
        var tbNode = SubTable("ES_MapNode");
        // Requests one new id of kind SysIdTId for this node; the previous id survives only in
        // OrigNodeId.
        var niNodeId = DBHelper.GetSysId(m_oConnState, CESEnum_SysId.SysIdTId, 1, "");
        node.NodeId = niNodeId;
        tbNode.SetFldValue("mapId", bizId, i);
        tbNode.SetFldValue("nodeId", node.NodeId, node.OrigNodeId, i);
        tbNode.SetFldValue("nodeName", node.NodeName, i);
        tbNode.SetFldValue("op", node.Op, i);
        tbNode.SetFldValue("objId", node.ObjId, i);
        tbNode.SetFldValue("bannerObjId", node.BannerObjId, i);
        tbNode.SetFldValue("runProg", node.RunProg, i);
        tbNode.SetFldValue("toUrl", node.ToUrl, i);
        tbNode.SetFldValue("graNodeKey", node.GraNodeKey, i);
        tbNode.SetFldValue("Params", node.Params, i);
        // The picture blob is attached only when a local path exists.
        if (!string.IsNullOrEmpty(node.PicPath))
        {
            tbNode.SetFldBlob("pic", node.PicPath, i);
        }
    }
    /// <summary>
    /// Writes only mapId, lineKey, node ids and style; the start and end node keys are not written.
    /// </summary>
    void SetLine(cESLine line, int i = 0)
    {
        var tbLine = SubTable("ES_MapLine");
        tbLine.SetFldValue("mapId", line.MapId, i);
        tbLine.SetFldValue("lineKey", line.LineKey, i);
        tbLine.SetFldValue("startNodeId", line.StartNodeId, i);
        tbLine.SetFldValue("endNodeId", line.EndNodeId, i);
        tbLine.SetFldValue("style", line.Style, i);
    }

    /// <summary>
    /// Builds a map from the record already loaded by GetOne; i selects the header row whose
    /// background blob is read.
    /// </summary>
    cESMap ReadMap(int i = 0)
    {
        var map = new cESMap();
        _GetBO0(ref map.BaseObj, 0);
        var tbMap = SubTable("ES_FuncMap");
        // Flags the map as stored and records OrigMapId so a later SetMapData passes the loaded id
        // next to the current one.
        map.ExistsInDB = true;
        map.MapId = tbMap.GetFldValue<int>("mapId");
        map.OrigMapId = map.MapId;
        map.MapName = tbMap.GetFldValue<string>("mapName");
        map.BGColor = tbMap.GetFldValue<int>("BGColor");
        map.BGImg = tbMap.GetFldSource("BGImg", i);
        if (!string.IsNullOrEmpty(map.BGImg))
        {
            // The background file is renamed to MapBG_ followed by the map id in the working
            // directory, e.g. map 7 gives "MapBG_7"; any file already there is deleted first.
            var destfn = DBHelper.GetKKWkDir(m_oConnState, "") + @"\MapBG_" + map.MapId;
            File.Delete(destfn);
            File.Move(map.BGImg, destfn);
            map.BGImg = destfn; //因为其他服务器文件名可能已经产生冲突，所以，统一修改名称
        }
        map.BGImgLayout = (CESEnum_BGImgLayout)tbMap.GetFldValue<int>("BGImgLayout");

        var spec = tbMap.GetFldValue<string>("mapSpec");
        if (!string.IsNullOrEmpty(spec))
        {
            // The spec goes through DBHelper.fzg with the same key string used by SetMapData; an
            // empty result leaves MapSpec unset and the spec XML is never loaded.
            spec = DBHelper.fzg(spec, "SM4_KEY_PLACEHOLDER");
            if (!string.IsNullOrEmpty(spec))
            {
                // The parsed document is kept in _specDoc so the node loop below can patch shape
                // attributes before the final serialization.
                _specDoc.LoadXml(spec);
                map.MapSpec = _specDoc.DocumentElement.OuterXml;
            }
        }
        map.BuiltIn = (tbMap.GetFldValue<int>("builtIn")) != 0;

        var tbNode = SubTable("ES_MapNode");
        for (var j = 0; j < tbNode.RecordNum; j++)
        {
            var node = ReadNode(map.MapId,j);
            if (!string.IsNullOrEmpty(map.MapSpec))
            {
                // Finds the shape whose key attribute equals the node's graphic key and points its
                // imgPath at the node picture's local path, so the spec names files that exist on
                // this machine.
                var eleShape = (XmlElement)_specDoc.SelectSingleNode(string.Format("//shapes/shape[@key='{0}']", node.GraNodeKey));
                if (eleShape != null)//拷贝模板图形不在其中
                {
                    eleShape.SetAttribute("imgPath", node.PicPath);
                }
            }
            // Nodes are keyed by graphic key in the map's node list.
            map.Nodes.Add(node.GraNodeKey, node);
        }
        if (!string.IsNullOrEmpty(map.MapSpec))
        {
            // Serializes again so MapSpec carries the imgPath values set in the loop.
            map.MapSpec = _specDoc.DocumentElement.OuterXml;
        }
        var tbLin = SubTable("ES_MapLine");
        for (var j = 0; j < tbLin.RecordNum; j++)
        {
            map.Lines.Add(ReadLine(j));
        }
        return map;
    }

    /// <summary>
    /// Reads node row i of ES_MapNode; bizId is used only to build the local picture file name.
    /// </summary>
    cESMapNode ReadNode(int bizId, int i)
    {
        var tbNode = SubTable("ES_MapNode");
        var node = new cESMapNode();
        node.ExistsInDB = true;
        node.NodeId = tbNode.GetFldValue<int>("nodeId", i);
        node.OrigNodeId = node.NodeId;
        node.NodeName = tbNode.GetFldValue<string>("nodeName", i);
        node.Op = (CESEnum_NodeOpType)(tbNode.GetFldValue<int>("op", i));
        node.ObjId = tbNode.GetFldValue<int>("objId", i);
        node.ObjName = tbNode.GetFldValue<string>("objName", i);
        node.BannerObjId = tbNode.GetFldValue<int>("bannerObjId", i);
        node.BannerObjName = tbNode.GetFldValue<string>("BannerObjName", i);
        node.RunProg = tbNode.GetFldValue<string>("runProg", i);
        node.ToUrl = tbNode.GetFldValue<string>("toUrl", i);
        node.GraNodeKey = tbNode.GetFldValue<string>("graNodeKey", i);
        node.PicPath = tbNode.GetFldSource("pic", i);
        node.Params= tbNode.GetFldValue<string>("Params", i);

        if (!string.IsNullOrEmpty(node.PicPath))
        {
            // Map id and node id are joined without a separator: map 12 and node 345 give
            // "MapNode_12345".
            var destfn = DBHelper.GetKKWkDir(m_oConnState, "") + @"\MapNode_" + bizId + node.NodeId;
            File.Delete(destfn);
            File.Move(node.PicPath, destfn);
            node.PicPath = destfn; //因为其他服务器文件名可能已经产生冲突，所以，统一修改名称
        }
        return node;
    }
    /// <summary>
    /// Reads line row i, recording OrigMapId and OrigLineKey; the start and end node keys come from
    /// the table read here, since SetLine does not write them.
    /// </summary>
    cESLine ReadLine(int i = 0)
    {
        var line= new cESLine();
        line.ExistsInDB = true;
        var tbLin = SubTable("ES_MapLine");
        line.MapId = tbLin.GetFldValue<int>("mapId", i);
        line.OrigMapId = line.MapId;
        line.LineKey = tbLin.GetFldValue<string>("LineKey", i);
        line.OrigLineKey = line.LineKey;
        line.StartNodeId = tbLin.GetFldValue<int>("StartNodeId", i);
        line.EndNodeId = tbLin.GetFldValue<int>("EndNodeId", i);
        line.Style = tbLin.GetFldValue<int>("style", i);
        line.StartNodeKey = tbLin.GetFldValue<string>("StartNodeKey", i);
        line.EndNodeKey = tbLin.GetFldValue<string>("EndNodeKey", i);
        return line;
    }


    /// <summary>
    /// 增加图纸
    /// </summary>
    /// <param name="map">图纸</param>
    /// <returns></returns>
    public bool Add(ref cESMap map)
    {
        // BeginTrans sets blTrans through ref, and the finally block passes it to EndTrans on
        // every exit, including early false returns and the catch.
        var blTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blTrans);

            // Fills the tables with the whole map before Add(true) persists them.
            SetMap(ref map);//增加数据

            // A failed Add returns false before CommitTrans runs; the finally block still calls
            // EndTrans.
            if (!Add(true)) return false;

            return CommitTrans(ref blTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESMapRepo.Add:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blTrans);
        }
    }

    /// <summary>
    /// 修改图纸
    /// </summary>
    /// <param name="map">图纸</param>
    /// <returns></returns>
    public bool Update(ref cESMap map)
    {
        var blTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blTrans);

            // Rewrites the whole map; since SetNode issues new node ids, every node gets a new id
            // on each update.
            SetMap(ref map);

            if (!Update(true)) return false;

            return CommitTrans(ref blTrans);
        }
        catch (Exception ex)
        {
            SetErr("Error in cESMapRepo.Update:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blTrans);
        }
    }
    /// <summary>
    /// Updates the access list and object name, then only the header's name and background fields;
    /// nodes, lines and spec are not written.
    /// </summary>
    public bool UpdateProp(cESMap map)
    {
        var blTrans = false;
        try
        {
            ClearValuesAndFilter();
            BeginTrans(ref blTrans);

            if(!UpdAcl(ref map.BaseObj))return false;
            // Writes ObjName to the main row matched by ObjId.
            MainTable.Update2DB(-1, "ObjId", "ObjName");

            var tbMap = SubTable("ES_FuncMap");
            // The current and original map ids are both passed, as in SetMapData.
            tbMap.SetFldValue("mapId", map.MapId, map.OrigMapId, 0);
            tbMap.SetFldValue("mapName", map.MapName);
            tbMap.SetFldValue("BGColor", map.BGColor);
            tbMap.SetFldValue("BGImg", map.BGImg);
            if (!string.IsNullOrEmpty(map.BGImg)) tbMap.SetFldBlob("BGImg", map.BGImg);
            tbMap.SetFldValue("BGImgLayout", (int)map.BGImgLayout);
            // The map id, the name and the background settings set above are named in this update.
            tbMap.Update2DB(-1, "mapId", "mapName,BGColor,BGImg,BGImgLayout");

            return CommitTrans(ref blTrans);
        }
        catch (Exception ex)
        {
            SetErr(" Error in cESMap.UpdateProp:" + ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blTrans);
        }
    }

    /// <summary>
    /// 删除图纸
    /// </summary>
    /// <param name="mapId">图纸编号</param>
    /// <returns></returns>
    public bool Delete(int mapId)
    {
        var blTrans = false;
        try
        {
            ClearValuesAndFilter();

            // A zero id returns false before a transaction starts, so blTrans stays false for
            // EndTrans.
            if (mapId == 0) return false;

            BeginTrans(ref blTrans);
            
            // Deleting by the main object id; the cascade foreign keys declared in Init_ link the
            // header, node and line rows to it.
            MainTable.SetFilter("ObjId", mapId);
            if (!Delete(true, true, true)) return false;

            return CommitTrans(ref blTrans);
        }
        catch(Exception ex)
        {
            SetErr("Error in cESMapRepo.Delete:"+ex.Message, CESEnum_ErrType.Customed);
            return false;
        }
        finally
        {
            EndTrans(blTrans);
        }
    }


    /// <summary>
    /// 取得一张图纸
    /// </summary>
    /// <param name="id">主键</param>
    /// <param name="builtIn">是否取得内置图纸</param>
    /// <returns></returns>
    public cESMap GetOne(int id, bool builtIn = false)
    {
        // Two-step lookup: first find the header row to get the map id, then load the full object
        // by ObjId.
        ClearValuesAndFilter();
        var tbMap = SubTable("ES_FuncMap");
        if (builtIn)
        {
            // When builtIn is true the id argument is ignored and the header row flagged builtIn =
            // 1 is used.
            tbMap.SetFilter("builtIn", 1);
        }
        else
        {
            tbMap.SetFilter("mapId", id);
        }
        // No matching header row copies the sub-table error and returns null; a map id of zero
        // also returns null.
        if (!tbMap.GetOne()) { SetErr(tbMap.ErrInfo); return null; }
        var iMapId = tbMap.GetFldValue<int>("mapId");
        if (iMapId == 0) return null;

        // Clears the header filter so only the ObjId filter applies to the full load.
        ClearValuesAndFilter();
        MainTable.SetFilter("ObjId", iMapId);

        if (!GetOne(false, "", "", true, false)) return null;
        return ReadMap();
    }

    

    /// <summary>
    /// Applies the hash named by marker b to text c; "BASE64(" encodes UTF-8 bytes, so "ab" gives
    /// "YWI=", and an unknown marker returns c unchanged.
    /// </summary>
    string ApplyHashFunc(string b, string c)
    {
        if (b =="MD5(")
        {
            return Pubfunc.MD5_Str1(c);
        }
        if (b == "BASE64(")
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(c));
        }
        return c;
    }

    /// <summary>
    /// Returns the largest start index of either marker in b, or -1 when neither occurs, and writes
    /// the marker found into c. Example: "MD5(x)BASE64(y)" gives 6 and "BASE64(".
    /// </summary>
    int FindHashFunc(string b, ref string c)
    {
        string[] funcs = { "MD5(", "BASE64(" };
        int iMin = -1;
        int idx=-1;
        for (int i = 0; i < funcs.Length; i++ )
        {
            idx = b.LastIndexOf(funcs[i]);
            if (idx > iMin)
            {
                iMin = idx;
                c = funcs[i];
            }
        }
        return iMin;
    }

    /// <summary>
    /// Copies desc into spec, replaces each system variable tag with the current user's value, then
    /// evaluates hash markers; returns false with the error set if any step throws.
    /// </summary>
    public bool MakeParam(string desc,ref string spec)
    {
        spec = desc;
        try
        {
            ClearErr();
            var ht = new Dictionary<string, object>();
            // Fills ht with values for the logged-in user and session, keyed by alias names.
            RulePubFunc.f_getUserInfo(ref ht, m_oDba, st.loginInfo.userId, true, st.loginInfo.sesId);

            var sCSysVars = "";
            var sCSysVarsAlias = "";
            var sys = new cExpressionWrapper();
            sys.GetSysVar(ref sCSysVars, ref sCSysVarsAlias);

            var aSysVars = sCSysVars.Split(',');
            var aSysVarsAlias = sCSysVarsAlias.Split(',');
            // Variable names and aliases are paired by position: if the second alias is in ht,
            // every "<" + second name + ">" in spec becomes that value; aliases missing from ht
            // leave their tags as they are.
            for (var i = 0; i < aSysVarsAlias.Length; i++ )
            {
                if (ht.ContainsKey(aSysVarsAlias[i]))
                {
                    spec =spec.Replace("<" + aSysVars[i]+ ">",Convert.ToString(ht[aSysVarsAlias[i]]));
                }
            }
            string hashAlgo = "";
            // Taking the last marker first evaluates nested calls inside out. Example:
            // "MD5(BASE64(ab))" first turns "BASE64(ab)" into "YWI=", then hashes "YWI=" through
            // MD5(.
            int idx = FindHashFunc(spec, ref hashAlgo);
            while (idx > -1)
            {
                // The argument runs from just after the marker to the first ")" after the marker's
                // start; if none is found, Substring throws and the catch returns false.
                var end = spec.IndexOf(")", idx);

                string cValue = spec.Substring(idx + hashAlgo.Length, end - idx - hashAlgo.Length);

                // Replace swaps every identical occurrence of the marker call at once, and the
                // loop searches again until no marker remains.
                spec=spec.Replace(hashAlgo + cValue + ")", ApplyHashFunc(hashAlgo, cValue));

                idx = FindHashFunc(spec, ref hashAlgo);
            }

        }
        catch (Exception ex)
        {
            SetErr(ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Holds the spec XML parsed by ReadMap; it is shared across calls on this repository, and each
    /// load replaces its content.
    /// </summary>
    XmlDocument _specDoc = new XmlDocument();
}
