/*
 * ESBO holds one ES_BO row. ObjId and ObjId_0 are set only inside the assembly, and
 * __n517a53d11601961337305597, run after a successful save, copies ObjId into ObjId_0 and sets
 * ExistsInDB.
 */
using ObraVan;
namespace ESCore.Entity
{
    public class ESBO:BOItem
    {
        public CESEnum_objType ObjType;
        public int ClassId;
        public CESEnum_opType OpType;
        internal override void __n517a53d11601961337305597()
        {
            ObjId_0 = ObjId;
            ExistsInDB = true;
        }
        /// <summary>
        /// 表示实体在客户端使用方式
        /// 0可读写
        /// 1只可读
        /// </summary>
        public int QryOnly;
        public int ObjId
        {
            get;internal set;
        }
        public string ObjName = "";
        public string ObjNo="";
        private int objId_0;
        public int ObjId_0
        {
            get
            { return objId_0; }
            internal set
            {
                objId_0 = value;
            }
        }
    }
    public class ESBOs : BOList<ESBO>
    {
    }
}
