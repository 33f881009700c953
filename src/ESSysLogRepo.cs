/// <summary>
/// The platform's audit log: ES_Log of ESSystem, written whatever database the repository is
/// connected to (console work on users, departments, applications, settings and backups).
/// </summary>
public class ESSysLogRepo : ESLogRepo
{
    public ESSysLogRepo() : base("ESSystem") { }
}
