/*
 * Holds a process instance's ids, initiating user and date, and state, plus a work item exposed
 * read-only.
 */
using System;
using ObraVan;

namespace ESCore3 {
    public class cProcInst: BOItem {
        public int PId;
        public cWorkItem WorkItem {
            get {
                return m_oWorkItem;
            }
        }
        public string PiId = "";
        public int InitUser;
        public DateTime InitDate = new DateTime();
        public int State;

        private cWorkItem m_oWorkItem = new cWorkItem();
    }
}
