/*
 * Holds the outcome of one image-recognition request: a request identifier, an error message, a
 * string-to-string dictionary of summary values, and an untyped list of recognized items. Both
 * collections start empty, so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace ESPlus.Application.GisOcr
{
    /// <summary>
    /// OCR图片识别结果对象
    /// </summary>
    public class OCRInfo
    {
        private string _RequestId;
        private string _Error;

        /// <summary>
        /// 请求Id
        /// </summary>
        public string RequestId
        {
            get { return _RequestId; }
            set { _RequestId = value; }
        }
        /// <summary>
        /// 错误消息
        /// </summary>
        public string Error
        {
            get { return _Error; }
            set { _Error = value; }
        }
        /// <summary>
        /// 好像摘要信息
        /// </summary>
        public Dictionary<string,string> Infos = new Dictionary<string,string>();
        /// <summary>
        /// 识别结果信息
        /// </summary>
        public List<Object> Items = new List<Object>();
    }
}
