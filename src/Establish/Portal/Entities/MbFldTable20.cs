/*
 * Plain holders for the grouped result of ESMbTables20.GetAll. ESMbTable20 is one table with its
 * ordered list of ESMbField20 fields, and ESMbField20 carries a field's id, name, title and hidden
 * flag.
 */
using System.Collections.Generic;

namespace Establish.Portal.Entities
{
    /// <summary>
    /// 联查字段
    /// </summary>
    public class ESMbField20
    {
        private int _rtfor;
        private string  _name;
        private string _title;
        private bool _invisible;
        public int RtfId { get => _rtfor; set => _rtfor = value; }
        public string Name { get => _name; set => _name = value; }
        public string Title { get => _title; set => _title = value; }
        public bool Hidden { get => _invisible; set => _invisible = value; }
    }
    public class ESMbTable20
    {
        /// <summary>
        /// RtId is not set by ESMbTables20._carry, which fills only RttId, Title, Style and Fields.
        /// </summary>
        private string _rtId;
        private int _rttId;
        private string _title;
        private int _style;
        private List<ESMbField20> _fields;
        public string RtId { get => _rtId; set => _rtId = value; }
        public int RttId { get => _rttId; set => _rttId = value; }
        public string Title { get => _title; set => _title = value; }
        public int Style { get => _style; set => _style = value; }
        public List<ESMbField20> Fields { get => _fields; set => _fields = value; }
        
    }
}
