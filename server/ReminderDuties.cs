using ESBasic.ObjectManagement.Data;
using ObraVan;

/// <summary>
/// The query part's automatic tasks: the planned runs of kind Qry (a query's scheduled reminder) and
/// TmpRmd (a memo) send their notices to the queues (ESMailQ, ESSmsQ, ESImQ), which the server's
/// queue duties then send.
/// </summary>
public static class ReminderDuties
{
    /// <summary>Puts the runners in Program.TaskRunners; called where the server starts its duties.</summary>
    public static void Register()
    {
        Program.TaskRunners[CESEnum_AutoTaskType.Qry] = (task, st) =>
        {
            var repo = new ESQryRepo();
            repo.Connect(st);
            int hasAutoRmd = 0;
            cESQry qry = null;
            return repo.QrySchedule(task.Id, ref hasAutoRmd, ref qry) ? null : repo.ErrDescription;
        };
        Program.TaskRunners[CESEnum_AutoTaskType.TmpRmd] = (task, st) =>
        {
            var repo = new cTmpRmdRepo();
            repo.Connect(st);
            int hasAutoRmd = 0;
            cTmpRmd rmd = null;
            return repo.QrySchedule(task.Id, ref hasAutoRmd, ref rmd) ? null : repo.ErrDescription;
        };
    }
}
