/*
 * Describes one electronic signature with its owner, name, description, local image file path and
 * optional in-memory image, along with a list type holding such signatures.
 */
using System.Drawing;
using ObraVan;

public class ESSignature : BOItem
{
    public int SignId;
    public int UserId;
    public string SignDesc;
    public string SignatureName;
    public string SignatureFilePath;
    public Image SignPic;

    public ESSignature()
    {
        SignId = 0;
        UserId = 0;
        SignDesc = "";
        SignatureName ="";
        SignatureFilePath = "";
        SignPic = null;
    }

    internal override void __SetExistsInDB()
    {
        ExistsInDB = true;
    }
}

public class ESSignatures : BOList<ESSignature> 
{
    public ESSignatures() { }
}
