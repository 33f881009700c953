/*
 * Holds one outer link as a business item: its key and the key as loaded, name, description, URL,
 * show and open switches, parameters, class id and names, path, and an access list. ESOuterLinks
 * is the list type over these items.
 */
using ObraVan;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.AccessControl;



public class ESOuterLink : BOItem
{
    private int id;
    private int oldId;
    private string name;
    private string desc;
    private string url;
    private bool ifShow;
    private bool ifOpen;
    private string paras;
    private int classId;
    private string className;
    private string classFullName;
    private string path;
    public int Id 
    { 
        get {return id;} 
        set {id=value;}
    }
    /// <summary>
    /// OldId and Id0 read and write the same oldId field, so setting either one changes both.
    /// </summary>
    internal int OldId
    {
        get { return oldId; }
        set { oldId = value; }
    }
    /// <summary>The key as loaded (OldId), by which Update finds the stored row.</summary>
    internal int Id0
    {
        get { return oldId; }
        set { oldId = value; }
    }
    public string Name
    {
        get { return name; }
        set { name = value; }
    }
    public string Desc 
    { 
        get { return desc; }
        set {desc=value;}
    }
    public string Url 
    { 
        get {return url;} 
        set {url=value;} 
    }
    public bool IfShow 
    { 
        get {return ifShow;} 
        set {ifShow=value;} 
    }
    public bool IfOpen 
    { 
        get {return ifOpen;}
        set {ifOpen=value;}
    }
    public string Paras 
    { 
        get { return paras; }
        set {paras=value;}
    }
    public int ClassId 
    { 
        get {return classId;} 
        set {classId=value;}
    }
    public string ClassName
    {
        get { return className; }
        set { className = value;  }
    }
    public string ClassFullName 
    {
        get { return classFullName; }
        set {classFullName=value; } 
    }
    public string Path
    {
        get { return path; }
        set { path = value;  }
    }

    /// <summary>
    /// The post-save hook has nothing to do for this item.
    /// </summary>
    internal override void altSaveFrom_()
    {

    }
    /// <summary>
    /// Each item starts with its own ESOuterLinkAcl instance.
    /// </summary>
    public ESOuterLinkAcl Acl = new ESOuterLinkAcl();
    public ESOuterLink()
        : base()
    {
    }

}
/// <summary>
/// A BOList typed to ESOuterLink that adds no members of its own.
/// </summary>
public class ESOuterLinks : BOList<ESOuterLink>
{
    public ESOuterLinks():base()
	{
	}

}
