/*
 * Exports a list of short-message records either as XML "record" elements or as a space-separated
 * text file. ExportToGrid creates one element per item from the caller's document, lets the item
 * fill it through ToXml, and appends it to the given container. ExportToTxt picks a header row
 * from the first item's state alone, adds each item's ToString on its own line, and writes all
 * text at once to a newly created file.
 */
using System;
using System.Xml;
using System.Text;
using System.Linq;
using System.IO;


    public class CESType_Sms : BOList<CESType_Sm>
    {
        /// <summary>
        /// doc must be the document that owns records, since each element is created from doc
        /// before being appended there.
        /// </summary>
        public void ExportToGrid(System.Xml.XmlElement records, System.Xml.XmlDocument doc)
        {
            XmlElement record;
            for (int i = 0; i < this.Count; i++)
            {
                record = doc.CreateElement("record");
                // ToXml takes the element by ref, so whatever record holds after the call is what
                // gets appended.
                this[i].ToXml(ref record);
                records.AppendChild(record);
            }
        }
        public void ExportToTxt(string fileName)
        {
            FileStream fs=null;
            StreamWriter sw=null;

            try
            { 
                // An empty list returns before the file is opened, so no file is created or
                // truncated.
                if(this.Count==0)
                    return;
                StringBuilder sb=new StringBuilder();
                // 列名
                if(this[0].State==CESEnum_SmState.smwait)
                {
                    sb.Append("SmId ");
                    sb.Append(em.gcb(55308) + " ");//"短信原文"
                    sb.Append(em.gcb(55309) + " ");//"收文单位"
                    sb.Append(em.gcb(55310) + " ");//"收文人"
                    sb.Append(em.gcb(55311) + " ");//"收文人电话"
                }
                else if(this[0].State==CESEnum_SmState.smSucc)
                {
                    sb.Append("SmId ");
                    sb.Append(em.gcb(55308) + " ");//"短信原文"
                    sb.Append(em.gcb(55309) + " ");//"收文单位"
                    sb.Append(em.gcb(55310) + " ");//"收文人"
                    sb.Append(em.gcb(55311) + " ");//"收文人电话"
                    sb.Append(em.gcb(55119) + " ");//"发送时间"
                }
                else if(this[0].State==CESEnum_SmState.smFail)
                {
                    sb.Append("SmId ");
                    sb.Append(em.gcb(55308) + " ");//"短信原文"
                    sb.Append(em.gcb(55309) + " ");//"收文单位"
                    sb.Append(em.gcb(55310) + " ");//"收文人"
                    sb.Append(em.gcb(55311) + " ");//"收文人电话"
                    sb.Append(em.gcb(55120) + " ");//"失败原因"
                }
                else if(this[0].State==CESEnum_SmState.smRecv)
                {
                    sb.Append("SmId ");
                    sb.Append(em.gcb(55211) + " ");//"短信原文"
                    sb.Append(em.gcb(55212) + " ");//"短信来源"
                    sb.Append(em.gcb(55311) + " ");//"来源电话"
                    sb.Append(em.gcb(55213) + " ");//"收到时间"
                }
                // If the first item's state matches none of the four branches, the header is just
                // a blank line.
                sb.Append(Environment.NewLine);

                // FileMode.Create replaces any existing file, and FileShare.None blocks other
                // access while it is written.
                fs = File.Open(fileName,FileMode.Create,FileAccess.Write, FileShare.None);
                sw = new StreamWriter(fs);
                for(int i=0;i<this.Count;i++)
                {
                    // Every row goes under the first item's header, even when items have different
                    // states.
                    sb.Append(this[i].ToString() + Environment.NewLine);
                }
                sw.Write(sb.ToString());
                sw.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                // Only the writer and stream that were actually opened are closed before the
                // exception is rethrown.
                if(sw!=null)
                    sw.Close();
                if(fs!=null)
                    fs.Close();
                throw e;
            }
        }
    }
