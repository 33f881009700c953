using System;

namespace ObraVan
{
    public static partial class Pubfunc
    {
        /// <summary>A number, as text, that names a new file: the time to the millisecond and four random digits.</summary>
        public static string RandomNo() => DateTime.Now.ToString("yyyyMMddHHmmssfff") + RandomNumberStr(4);
    }
}
