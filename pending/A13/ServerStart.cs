// Periodic duties of part A13 for server/Program.cs, to go in once ESQryRepo.cs and
// ESBasic/ObjectManagement/Data/cTmpRmdRepo.cs are in the build: the planned runs of automatic tasks
// of kind Qry (a query's scheduled reminder) and TmpRmd (a memo) send their notices to the queues
// (ESMailQ, ESSmsQ, ESImQ), which the server's queue duties then send.
//
// Where the server starts, before its timers run (Program.TaskRunners is empty until parts fill it):

        TaskRunners[CESEnum_AutoTaskType.Qry] = (task, st) =>
        {
            var repo = new ESQryRepo();
            repo.Connect(st);
            int hasAutoRmd = 0;
            cESQry qry = null;
            return repo.QrySchedule(task.Id, ref hasAutoRmd, ref qry) ? null : repo.ErrDescription;
        };
        TaskRunners[CESEnum_AutoTaskType.TmpRmd] = (task, st) =>
        {
            var repo = new ESBasic.ObjectManagement.Data.cTmpRmdRepo();
            repo.Connect(st);
            int hasAutoRmd = 0;
            cTmpRmd rmd = null;
            return repo.QrySchedule(task.Id, ref hasAutoRmd, ref rmd) ? null : repo.ErrDescription;
        };
