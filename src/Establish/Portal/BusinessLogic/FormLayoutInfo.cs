/*
 * Loads, in one Init call, the records that describe one function's form: its function record, the
 * form list it points to, its scenarios and, for one link type, the workflow tasks of its linked
 * item. Each load goes through its own repository, and all of them are built from the same
 * connection state. The first repository that reports an error has its description copied into
 * this object's ErrInfo, and Init then stops with false. The read-only properties expose whatever
 * was loaded.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Establish.Portal.Entities;
using Establish.Portal.DataAccess;
using ObraVan;

namespace Establish.Portal.BusinessLogic
{
    public class FormLayoutInfo : ESBaseObj    //界面映射分析对象
    {
        private MbFuncInfoRepository mbFuncInfoRepo;
        private MbListRepository mbListRepo;
        private MbScenarioRepository mbScenarioRepo;
        private WfTaskRepository wfTaskRepo;
        private int mfId;
        private MbFuncInfo mbFuncInfo = new MbFuncInfo();
        private MbList mbFormList;
        private List<MbScenario> scenarioList = new List<MbScenario>();
        private List<WfTask>  wfTaskList = new List<WfTask>();

        /// <summary>
        /// Leaves all four repositories null, so Init can only run on an instance built with the
        /// connection-state constructor.
        /// </summary>
        public FormLayoutInfo()
            : base()
        {
        }

        public FormLayoutInfo(CESTypeConnState oConnState, int mfId1)
            : base()
        {
            this.mfId = mfId1;
            this.mbFuncInfoRepo = new MbFuncInfoRepository(oConnState);
            this.mbListRepo = new MbListRepository(oConnState);
            this.mbScenarioRepo = new MbScenarioRepository(oConnState);
            this.wfTaskRepo = new WfTaskRepository(oConnState);
        }

        /// <summary>
        /// Before Init this is the empty instance set by the field initialiser, not null.
        /// </summary>
        public MbFuncInfo MbFuncInfo
        {
            get { return mbFuncInfo; }
        }

        /// <summary>
        /// Stays null when the function's FormList is 0, because Init then skips the list lookup.
        /// </summary>
        public MbList MbFormList
        {
            get { return mbFormList; }
        }

        public List<MbScenario> ScenarioList
        {
            get { return scenarioList; }
        }

        public List<WfTask> WfTaskList
        {
            get { return wfTaskList; }
        }

        public bool Init()
        {
            // A failed lookup stops here, before the FormList and LinkType tests below.
            this.mbFuncInfo = this.mbFuncInfoRepo.GetOne(this.mfId, false);
            if (this.mbFuncInfoRepo.ErrInfo.ErrNumber != 0)
            {
                this.ErrInfo.SetError(this.mbFuncInfoRepo.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }

            if (this.mbFuncInfo.FormList != 0)
            {
                this.mbFormList = this.mbListRepo.GetOne(this.mbFuncInfo.FormList, 0);
                if (this.mbListRepo.ErrInfo.ErrNumber != 0)
                {
                    this.ErrInfo.SetError(this.mbListRepo.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                    return false;
                }
            }

            this.scenarioList = this.mbScenarioRepo.GetAll(mfId);
            if (this.mbScenarioRepo.ErrInfo.ErrNumber != 0)
            {
                this.ErrInfo.SetError(this.mbScenarioRepo.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                return false;
            }

            // Workflow tasks are read only for LinkType 0, keyed by LinkId. For other link types
            // WfTaskList keeps its previous value, which is an empty list on a fresh instance.
            if (this.mbFuncInfo.LinkType == 0)
            {
                this.wfTaskList = this.wfTaskRepo.GetAll(this.mbFuncInfo.LinkId);
                if (this.wfTaskRepo.ErrInfo.ErrNumber != 0)
                {
                    this.ErrInfo.SetError(this.wfTaskRepo.ErrInfo.ErrDescription, CESEnum_ErrType.Customed);
                    return false;
                }
            }
            return true;
        }
    }
}
