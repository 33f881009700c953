/*
 * Plain filter holder: integer ids default to zero, while list and flag values are strings.
 */
using ObraVan;

public class CESType_FilterWebApi
{
    public int Id = 0;
    public int ClassId = 0;

    public string Name = "";
    public string DesignerId = "0";

    public string Ids = "";
    public string Names = "";

    public string IsDataSource = "";
}
