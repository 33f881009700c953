using System;

namespace ESBasic.ObjectManagement.Data
{
    /// <summary>The members ESAgentSetRepo reads and fills a delegation through.</summary>
    public partial class ESAgentSet
    {
        /// <summary>The user the delegation is read for (ESAgentSetRepo takes the principal's own id).</summary>
        public int DelegateId;

        /// <summary>The agents: one AgentUser element per agent (AgentUserID, AgentSphere, TmpIDs).</summary>
        public System.Xml.XmlElement Scope => m_oAgentUserElement ?? (_agentUsers = _xmlDoc.CreateElement("AgentUsers"));

        /// <summary>Adds one agent with its scope (0 all templates, else the listed template ids).</summary>
        public void AddItem(int agentUserId, int tmpScope, string tmpIds) => AddAgentUser(agentUserId, tmpScope, tmpIds ?? "");

        /// <summary>
        /// Days left of a date-bound delegation (style 0), its due day counted: 0 once that day is
        /// over, as the nightly ESAgentSetRepo.Revoke ends it then; -1 for one that only ends when
        /// revoked by hand.
        /// </summary>
        public int holydays => style != 0 ? -1 : Math.Max(0, (DueTime.Date - DateTime.Today).Days + 1);
    }
}
