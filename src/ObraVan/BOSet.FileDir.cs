using System.IO;

namespace ObraVan
{
    public abstract partial class BOSet
    {
        /// <summary>
        /// The directory (ending in a separator, file names are appended to it) where files read
        /// from the set's file fields are put: the main table's FileDir, else the server's work directory.
        /// </summary>
        protected string m_sSourceFilePath
        {
            get
            {
                string dir = MainTable.FileDir != "" ? MainTable.FileDir : DBHelper.GetKKWkDir(m_oConnState);
                return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
            }
        }
    }
}
