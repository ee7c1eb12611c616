using System.Collections.Generic;

namespace Model.KPay
{
    #region print 数据模型

    /// <summary>
    /// print对应steps
    /// </summary>
    public class PrintData
    {
        /// <summary>
        /// Print steps are carried out in list order, each PrintItem being one line, code, image or
        /// paper feed.
        /// </summary>
        public List<PrintItem> steps { get; set; }
    }

    /// <summary>
    /// print实体
    /// </summary>
    public class PrintItem
    {
        /// <summary>
        /// 小票类型
        /// </summary>
        public string printType { get; set; }

        /// <summary>
        /// 文本打印内容
        /// </summary>
        public string textContent { get; set; }

        /// <summary>
        /// 文本两也打印对齐--左侧文本
        /// </summary>
        public string leftTextContent { get; set; }

        /// <summary>
        /// 文本两也打印对齐--右侧文本
        /// </summary>
        public string rightTextContent { get; set; }

        /// <summary>
        /// 打印文本的字体尺寸，sunmi设备支持n*n格式
        /// </summary>
        public string textSize { get; set; }

        /// <summary>
        /// 二维码编译内容
        /// </summary>
        public string qrcodeContent { get; set; }

        /// <summary>
        /// 二维码大小，范围在1-16
        /// </summary>
        public int qrcodeSize { get; set; }

        /// <summary>
        /// 条形码打印内容
        /// </summary>
        public string barcodeContent { get; set; }

        /// <summary>
        /// 条形码高度
        /// </summary>
        public int barcodeHeight { get; set; }

        /// <summary>
        /// print的图片，base64格式编码的图片字符串
        /// </summary>
        public string image { get; set; }

        /// <summary>
        /// 对齐方式 textAlter:"left", "center", "right",qrcodeAlter,barcodeAlter view的alignment属性
        /// </summary>
        public string alignment { get; set; }

        /// <summary>
        /// 走纸的行数
        /// </summary>
        public int feedLine { get; set; }
    }

    #endregion
}
