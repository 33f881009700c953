/*
 * Base for business objects that tracks whether each one is already stored; subclasses implement
 * Create, which the shown subclass uses to mark itself stored.
 */
using System;

namespace ESBasicClass
{
    /// <summary>
    /// 业务对象基类
    /// </summary>
    [Serializable]
    public abstract class BOItem
    {
        /// <summary>
        /// Starts false, so a new object counts as unsaved until something sets it.
        /// </summary>
        private bool _existsInDB = false;
        /// <summary>
        /// 对象是否已经存在于数据库中
        /// </summary>
        public bool ExistsInDB
        {
            get { return _existsInDB; }
            set { _existsInDB = value; }
        }

        internal abstract void Create();	//创建
    }
}
