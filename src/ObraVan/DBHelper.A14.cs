using System.IO;

namespace ObraVan
{
    public static partial class DBHelper
    {
        /// <summary>The client's work directory (loginInfo.workDir, else one under the temporary folder), or its sub folder kk; made when missing.</summary>
        public static string GetKKWkDir(CESTypeConnState st, string kk = "")
        {
            string dir = string.IsNullOrEmpty(st.loginInfo.workDir) ? Path.Combine(Path.GetTempPath(), "es_wk") : st.loginInfo.workDir;
            if (!string.IsNullOrEmpty(kk)) dir = Path.Combine(dir, kk);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A field or column name as SQL writes it (quoted as an identifier).</summary>
        public static string GetFldRealname(string name) => SqlHelper.AddSquareBrackets(name);
    }
}
