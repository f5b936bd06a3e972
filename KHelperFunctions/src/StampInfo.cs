/*
 * Serializable description of one stamp on a document, listed in SecureSignDocument.lstStampInfo.
 * It gives the position and size as doubles and a page number as an int. The image details and
 * font settings, including FontSize, are strings.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;

namespace KHelperFunctions
{
    [Serializable]
    public class StampInfo
    {
        public double XAxis { get; set; }
        public double YAxis { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int Page { get; set; }
        public string FileName { get; set; }
        public double Ratio { get; set; }
        public string ImgName { get; set; }
        public string Itype { get; set; }
        public string Signatory { get; set; }
        public string FontWieght { get; set; }
        public string FontStyle { get; set; }
        public string FontText { get; set; }
        public string FontColor { get; set; }
        public string FontSize { get; set; }
        public string StampType { get; set; }
    }
}
