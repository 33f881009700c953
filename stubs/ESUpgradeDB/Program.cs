// Stand-in for the upgrade program (ESUpgradeDB.exe) that ESApplicationRepo starts after attaching or
// restoring an application database, with the database's name as its argument. It brings that
// database up to the schema of this build (ESSchemaInstaller.CreateAppDb: what is missing is made),
// using the settings file beside it. Exit code 0 on success, 1 with the reason on standard error.
using System;
using ObraVan;

namespace ESUpgradeDB
{
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: ESUpgradeDB <database>");
            return 1;
        }
        try
        {
            ESSchemaInstaller.CreateAppDb(args[0]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
}
