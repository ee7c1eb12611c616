namespace SoldaTro
{
    partial class TSCTDP225
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 状态值
        /// </summary>
        public enum PrinterStatus
        {
            /// <summary>
            /// 待机中
            /// </summary>
            [System.ComponentModel.Description("待機中")]
            Ready = 0x00000000,
            /// <summary>
            /// 印字頭開啟
            /// </summary>
            [System.ComponentModel.Description("印字頭開啟")]
            PrinterHeadOpened = 0x00000001,
            /// <summary>
            /// 卡紙
            /// </summary>
            [System.ComponentModel.Description("卡紙")]
            PaperJam = 0x00000002,
            /// <summary>
            /// 卡紙并開啟印字頭
            /// </summary>
            [System.ComponentModel.Description("卡紙并開啟印字頭")]
            JamAndPrinterHeadOpened = PrinterHeadOpened + PaperJam,
            /// <summary>
            /// 缺紙
            /// </summary>
            [System.ComponentModel.Description("缺紙")]
            NoPaper = 0x00000004,
            /// <summary>
            /// 缺紙并開啟印字頭
            /// </summary>
            [System.ComponentModel.Description("缺紙并開啟印字頭")]
            NoPaperAndPrinterHeadOpened = PrinterHeadOpened + NoPaper,
            /// <summary>
            /// 缺碳帶
            /// </summary>
            [System.ComponentModel.Description("缺碳帶")]
            NoRibbon = 0x00000008,
            /// <summary>
            /// 缺碳帶開啟印字頭
            /// </summary>
            [System.ComponentModel.Description("缺碳帶開啟印字頭")]
            NoRibbonAndPrinterHeadOpened = PrinterHeadOpened + NoRibbon,
            /// <summary>
            /// 缺碳帶并卡紙
            /// </summary>
            [System.ComponentModel.Description("缺碳帶并卡紙")]
            NoRibbonAndJam = PaperJam + NoRibbon,
            /// <summary>
            /// 缺碳帶并卡紙及開啟印字頭
            /// </summary>
            [System.ComponentModel.Description("缺碳帶并卡紙及開啟印字頭")]
            NoRibbonJamAndPrinterHeadOpened = PrinterHeadOpened + PaperJam + NoRibbon,
            /// <summary>
            /// 缺碳帶并同時缺紙
            /// </summary>
            [System.ComponentModel.Description("缺碳帶并同時缺紙")]
            NoRibbonNoPaper = NoPaper + NoRibbon,
            /// <summary>
            /// 缺碳帶、缺紙并開啟印字頭
            /// </summary>
            [System.ComponentModel.Description("缺碳帶、缺紙并開啟印字頭")]
            NoRibbonNoPaperAndPrinterHeadOpened = PrinterHeadOpened+ NoPaper + NoRibbon,
            /// <summary>
            /// 暫停
            /// </summary>
            [System.ComponentModel.Description("暫停")]
            Suspend = 0x00000010,
            /// <summary>
            /// 列印中
            /// </summary>
            [System.ComponentModel.Description("列印中")]
            Printed = 0x00000020,
        }
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.cbImg = new System.Windows.Forms.CheckBox();
            this.txtH = new System.Windows.Forms.TextBox();
            this.txtL = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(68, 13);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // cbImg
            // 
            this.cbImg.AutoSize = true;
            this.cbImg.Location = new System.Drawing.Point(168, 19);
            this.cbImg.Name = "cbImg";
            this.cbImg.Size = new System.Drawing.Size(72, 16);
            this.cbImg.TabIndex = 1;
            this.cbImg.Text = "打印圖片";
            this.cbImg.UseVisualStyleBackColor = true;
            // 
            // txtH
            // 
            this.txtH.Location = new System.Drawing.Point(53, 103);
            this.txtH.Name = "txtH";
            this.txtH.Size = new System.Drawing.Size(100, 21);
            this.txtH.TabIndex = 2;
            this.txtH.Text = "26";
            // 
            // txtL
            // 
            this.txtL.Location = new System.Drawing.Point(238, 102);
            this.txtL.Name = "txtL";
            this.txtL.Size = new System.Drawing.Size(100, 21);
            this.txtL.TabIndex = 3;
            this.txtL.Text = "1200";
            // 
            // TSCTDP225
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(789, 496);
            this.Controls.Add(this.txtL);
            this.Controls.Add(this.txtH);
            this.Controls.Add(this.cbImg);
            this.Controls.Add(this.button1);
            this.Name = "TSCTDP225";
            this.Text = "TSCTDP225";
            this.ResumeLayout(false);
            this.PerformLayout();


        }

        #endregion

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.CheckBox cbImg;
        private System.Windows.Forms.TextBox txtH;
        private System.Windows.Forms.TextBox txtL;
    }
}
