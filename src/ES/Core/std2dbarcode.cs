/*
 * Holds a 2D barcode standard. It keeps an ordered list of parts, whose names joined by the
 * separator characters describe the code's content, along with the code type, logo, style and
 * correction settings. The list is sized by SetPartNumber or PartNum and read or written through
 * Getpart, SetPart and GetPartById, which report failures as SetErr codes instead of throwing.
 * Separators are stored as ASCII control codes and shown as text labels: MakeSplitCharsDesc turns
 * codes into labels, while MakeSplitCharsSpec and RestoreSplitChars turn labels back into codes.
 * Before a save, dem builds PartsDesc and del restores SplitChars; ToXml then writes the standard
 * and its parts as one std element and copies any logo for export.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using ObraVan;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace ES.Core
{
    /// <summary>
    /// 2D barcode standard
    /// </summary>
    public class ESStd2dBarCode : StdBase
    {
        /// <summary>
        /// Always reads as std2dBarcode. Because it is declared without override, it hides
        /// StdBase.StdType, so code that holds the object as StdBase reads the base field instead.
        /// </summary>
        public CESEnum_StdType StdType
        {
            get { return CESEnum_StdType.std2dBarcode; }
            set { value = CESEnum_StdType.std2dBarcode; }

        }

        /// <summary>
        /// 规则数
        /// </summary>
        public int PartNum
        {
            get
            {
                return _parts.Count;

            }
            set
            {
                SetPartNumber(value);
            }
        }

        /// <summary>
        /// 分隔符作为二维码数据中分隔字符的内容
        /// </summary>
        public string SplitChars = "";

        /// <summary>
        /// 二维码类型，默认为QR码
        /// </summary>
        public CESEnum_CodeType CodeType = CESEnum_CodeType.kQRCode;

        /// <summary>
        /// List order is the part order used by MakePartsDesc and _getPartXml. SetPartNumber
        /// appends new parts at the end and removes parts from the end.
        /// </summary>
        private List<CESType_2dBarCodePart> _parts = new List<CESType_2dBarCodePart>();

        internal int Tag;

        /// <summary>
        /// The highest PartId among the parts read from the database; the repository numbers new
        /// parts (PartId 0) above it when it saves them.
        /// </summary>
        internal int dei;

        /// <summary>Before a save: the parts description is made from the parts (MakePartsDesc).</summary>
        internal void dem() => MakePartsDesc();

        /// <summary>Before a save: separator labels become their characters again (RestoreSplitChars).</summary>
        internal void del() => RestoreSplitChars();

        /// <summary>The standard as an std element; a logo is copied under workDir for the export.</summary>
        public string ToXml(string workDir) => makeStdXmlDocFromRunTime(workDir);

        /// <summary>
        /// 每一段的说明，用于界面展示，实际生成二维码时没有作用
        /// </summary>
        private string _partsDesc;
        /// <summary>
        /// Only code in the assembly assigns it, through MakePartsDesc, which rebuilds it from the
        /// current parts.
        /// </summary>
        public string PartsDesc
        {
            get { return _partsDesc; }
            internal set { _partsDesc = value; }
        }

        /// <summary>
        /// Each segment starts with a backslash so the three can be appended straight onto a root
        /// path, giving root\extmp\img\std.
        /// </summary>
        const string stdTempDir = @"\extmp";
        const string tmpDirImg = @"\img";
        const string tmpDirStd = @"\std";

        /// <summary>
        /// 是否定义了图像
        /// </summary>
        public bool HasLogo { get { return !string.IsNullOrEmpty(LogoPath); } }

        /// <summary>
        /// 条码眼睛上面的logo的文件名
        /// </summary>
        public string LogoName = "";
        /// <summary>
        /// 条码眼睛上面的logo的完整文件名
        /// </summary>
        public string LogoPath = "";

        /// <summary>
        /// 二维码样式
        /// </summary>
        public string TextStyle = "";

        /// <summary>
        /// 纠错等级
        /// </summary>
        public CESEnum_ErrorCorrectionLevel ErrorCorrectionLevel =  CESEnum_ErrorCorrectionLevel.H;
        /// <summary>
        /// 添加WEB链接
        /// </summary>
        public string WebUrl = "";

        /// <summary>
        /// 是否使用纯码
        /// </summary>
        public bool PureBarcode = false;

        /// <summary>
        /// 是否使用防伪强模式
        /// </summary>
        public bool ProtectiveStrip = false;

        /// <summary>
        /// 设置二维码规则数量
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public bool SetPartNumber(int n)
        {
            try
            {
                int cur = _parts.Count;
                // Growing appends default parts, so existing parts keep their indexes; for
                // example, going from 2 to 5 adds three parts at indexes 2 to 4.
                if (n > cur)
                {
                    for (int i = 0; i < n - cur; i++)
                    {
                        _parts.Add( new  CESType_2dBarCodePart());
                    }
                }
                else
                {
                    // Shrinking removes parts from the end, so going from 5 to 3 removes index 4
                    // and then index 3. With a negative n every part is removed, and then
                    // RemoveAt(-1) throws, so the list ends up empty and the method returns false
                    // with code 1542.
                    for (int i = cur; i > n; i--)
                    {
                        _parts.RemoveAt(i - 1);
                    }

                }

                return true;
            }
            catch
            {
                // Any exception becomes error 1542 and a false result; callers are expected to
                // check the result.
                SetErr(1542);// 设置二维码规则数出现异常
                return false;
            }
        }

        /// <summary>
        /// 获取指定顺序号的规则
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public CESType_2dBarCodePart Getpart(int i)
        {
            try
            {
                // An index outside 0 to PartNum-1 throws, is caught, and gives null with error
                // 1556. The method can return null, so the part type is a reference type, and
                // changes made to the returned part change the stored one.
                return _parts[i];
            }
            catch
            {
                SetErr(1556);// 获得二维码规则出现异常
                return null;
            }
        }

        /// <summary>
        /// 根据Id获取二维码的规则
        /// </summary>
        /// <param name="partId"></param>
        /// <returns></returns>
        public CESType_2dBarCodePart GetPartById(int partId)
        {
            // Linear scan in list order: when PartIds are duplicated, the first match wins.
            // Unsaved parts all carry PartId 0 (see dei), so asking for 0 returns the first of
            // them.
            foreach (var p in _parts)
            {
                if (p.PartId == partId)
                {
                    return p;
                }
            }

            // A missing Id reports the same code, 1556, as a bad index in Getpart.
            SetErr(1556);// 获得二维码规则出现异常
            return null;
        }


        /// <summary>
        /// 设置指定的第i个规则
        /// </summary>
        /// <param name="part"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        public bool SetPart(CESType_2dBarCodePart part, int i)
        {
            try
            {
                // Only replaces an existing slot. An index equal to PartNum does not append; it
                // fails with 1543, so resize with SetPartNumber first.
                _parts[i] = part;
                return true;
            }
            catch
            {
                SetErr(1543);// 设置二维码规则出现异常
                return false;
            }
        }

        internal void MakePartsDesc()
        {
            string s = "";
            // Part names are joined in list order with the separator label between neighbours. For
            // example, parts A and B with SplitChars holding one tab give A, then the tab label,
            // then B. No parts gives an empty description, and one part gives just its name.
            for (int i = 0; i < _parts.Count; i++)
            {
                if (i > 0)
                {
                    s += MakeSplitCharsDesc();
                }
                s += _parts[i].PartName;
            }

            PartsDesc = s;
        }
        /// <summary>
        /// 实际保存的为二进制信息，需要转换为可视的文字描述
        /// </summary>
        /// <returns></returns>
        public string MakeSplitCharsDesc()
        {
            // A null or empty SplitChars gives no separator text, so part names run together.
            if (string.IsNullOrEmpty(SplitChars)) return "";
            string s = "";
            byte[] b;
            string thisChar;
            for (int i = 0; i < SplitChars.Length; i++)
            {
                // Each character is converted on its own, so a carriage return followed by a line
                // feed becomes two labels in that order.
                thisChar = SplitChars[i].ToString();
                b = System.Text.Encoding.ASCII.GetBytes(thisChar);
                if (b.Length != 1)
                {
                    s += thisChar;
                }
                else
                {

                    // Codes 9, 10, 13, 28, 29 and 30 are replaced by the text em.gby returns for
                    // 70100 to 70105 respectively. Every other character is appended unchanged.
                    if (b[0] == 9)  //Tab制表符
                    {
                        s += em.gby(70100, "");
                    }
                    else if (b[0] == 10)//换行 换行符
                    {
                        s += em.gby(70101, "");
                    }
                    else if (b[0] == 13)//回车
                    {
                        s += em.gby(70102, "");
                    }
                    else if (b[0] == 28)//文件分隔符
                    {
                        s += em.gby(70103, "");
                    }
                    else if (b[0] == 29)//组分隔符
                    {
                        s += em.gby(70104, "");
                    }
                    else if (b[0] == 30) //记录分隔符
                    {
                        s += em.gby(70105, "");
                    }
                    else
                    {
                        s += thisChar;
                    }
                }
            }
            return s;
        }


        /// <summary>
        /// 将在界面显示的示例转换为实际保存的示例，分隔符还原成不可视字符
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        public string MakeSplitCharsSpec(string desc)
        {
            // Null or empty input gives an empty string. Otherwise each of the six labels is
            // replaced wherever it appears by its control character, which reverses
            // MakeSplitCharsDesc.
            if (string.IsNullOrEmpty(desc)) return "";
            _replaceVisibleWithSplitChar(ref desc, em.gby(70100, ""));
            _replaceVisibleWithSplitChar(ref desc, em.gby(70101, ""));
            _replaceVisibleWithSplitChar(ref desc, em.gby(70102, ""));
            _replaceVisibleWithSplitChar(ref desc, em.gby(70103, ""));
            _replaceVisibleWithSplitChar(ref desc, em.gby(70104, ""));
            _replaceVisibleWithSplitChar(ref desc, em.gby(70105, ""));
            return desc;
        }

        internal void RestoreSplitChars()
        {
            // Converts SplitChars in place, passing the field by ref so each replacement works on
            // the result of the one before. Control characters already present are left as they
            // are, since only the label texts are searched for.
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70100, ""));
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70101, ""));
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70102, ""));
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70103, ""));
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70104, ""));
            _replaceVisibleWithSplitChar(ref this.SplitChars, em.gby(70105, ""));
        }

        private void _replaceVisibleWithSplitChar(ref string s, string txt)
        {
            // The label is matched against the same six em.gby texts to pick its byte. A text that
            // matches none of them returns early and leaves s untouched.
            byte[] b = new byte[1];
            if (txt == em.gby(70100, ""))
            {
                b[0] = 9;
            }
            else if (txt == em.gby(70101, ""))
            {
                b[0] = 10;
            }
            else if (txt == em.gby(70102, ""))
            {
                b[0] = 13;
            }
            else if (txt == em.gby(70103, ""))
            {
                b[0] = 28;
            }
            else if (txt == em.gby(70104, ""))
            {
                b[0] = 29;
            }
            else if (txt == em.gby(70105, ""))
            {
                b[0] = 30;
            }
            else
            {
                return;
            }

            // The one byte is decoded as ASCII into a one-character string, which replaces every
            // occurrence of the label.
            s = s.Replace(txt, System.Text.Encoding.ASCII.GetString(b));
        }




        /// <summary>
        /// Flags are written as 1 or 0 and enums as their integer values, so a reader must parse
        /// them back the same way. PartsDesc and SplitChars are written as they currently stand, so
        /// whether dem and del ran before this decides their content. projRootPath is the root
        /// under which the logo copy is placed.
        /// </summary>
        internal string makeStdXmlDocFromRunTime(string projRootPath)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement elStd, elTmp;
            string partXml = "";
            string tmpDestAbsPath = "";
            elStd = doc.CreateElement("std");
            elStd.SetAttribute("StdType", ((int)CESEnum_StdType.std2dBarcode).ToString());
            elStd.SetAttribute("Name", Name);
            elStd.SetAttribute("otherCanDesign", this.OtherCanDesign ? "1" : "0");
            elStd.SetAttribute("PartNum", PartNum.ToString());
            elStd.SetAttribute("SplitChars", this.SplitChars);
            elStd.SetAttribute("CodeType", ((int)this.CodeType).ToString());
            elStd.SetAttribute("PartsDesc", PartsDesc);
            elStd.SetAttribute("LogoName", LogoName);
            elStd.SetAttribute("classFullName", ClassFullName);
            elStd.SetAttribute("PureBarcode", this.PureBarcode ? "1" : "0");
            elStd.SetAttribute("TextStyle", this.TextStyle);
            elStd.SetAttribute("ErrorCorrectionLevel", ((int)this.ErrorCorrectionLevel).ToString());
            elStd.SetAttribute("ProtectiveStrip", this.ProtectiveStrip ? "1" : "0");




            //计算logo中的文件的全路径，如果不为空，存盘
            if (!string.IsNullOrEmpty(this.LogoPath) && File.Exists(LogoPath))
            {

                // The logo is copied into projRootPath\extmp\img\std, and each missing level is
                // created. A LogoPath that names no existing file skips the copy and writes no
                // LogoExportPath.
                tmpDestAbsPath = projRootPath + stdTempDir;
                if (!Directory.Exists(tmpDestAbsPath))
                {
                    Directory.CreateDirectory(tmpDestAbsPath);
                }

                tmpDestAbsPath += tmpDirImg;
                if (!Directory.Exists(tmpDestAbsPath))
                {
                    Directory.CreateDirectory(tmpDestAbsPath);
                }

                tmpDestAbsPath += tmpDirStd;
                if (!Directory.Exists(tmpDestAbsPath))
                {
                    Directory.CreateDirectory(tmpDestAbsPath);
                }
             

                // The copy is named Id_LogoName, for example 12_logo.png when Id is 12. An
                // existing file with that name is kept, not overwritten, so repeated exports reuse
                // the first copy.
                if (!File.Exists(tmpDestAbsPath + @"\" + Id.ToString() + "_" + this.LogoName))
                {
                    File.Copy(this.LogoPath, tmpDestAbsPath + @"\" + Id.ToString() + "_" + this.LogoName);
                }
                // Stores the path relative to the root, starting with the backslash before extmp,
                // so an import can join it to its own root.
                elStd.SetAttribute("LogoExportPath", stdTempDir + tmpDirImg + tmpDirStd + @"\" + Id.ToString() + "_" + this.LogoName); //写入导出的文件名，用于二次导入

            }
            // _getPartXml always returns at least an empty StdParts element, so the check passes
            // even with no parts. LoadXml replaces the content of doc, but elStd was created by
            // the same doc, so the loaded root can be appended to it without ImportNode.
            partXml = _getPartXml();
            if (!string.IsNullOrEmpty(partXml))
            {
                doc.LoadXml(partXml);
                elTmp = doc.DocumentElement;
                elStd.AppendChild(elTmp);
            }





            // Returns the markup of the std element as a string, not a document.
            return elStd.OuterXml;
        }

        private string _getPartXml()
        {
            XmlDocument doc = new XmlDocument();
            // Writes one StdPart per part in list order, with PartId, No and the BaseType integer
            // as attribute text. Unsaved parts appear with PartId 0.
            XmlElement elRoot = doc.CreateElement("StdParts");

            for (int i = 0; i < this._parts.Count; i++)
            {
                
                XmlElement elRules = doc.CreateElement("StdPart");
                elRules.SetAttribute("PartName", _parts[i].PartName);
                elRules.SetAttribute("PartId", _parts[i].PartId.ToString());
                elRules.SetAttribute("No", _parts[i].No.ToString());
                elRules.SetAttribute("BaseType", ((int)_parts[i].BaseType).ToString());


                elRoot.AppendChild(elRules);
            }

            return elRoot.OuterXml;

        }

    }

    /// <summary>
    /// 二维码标准的聚合类
    /// </summary>
    public class ESStd2dBarCodes : BOList<ESStd2dBarCode>
    {
    }

}
