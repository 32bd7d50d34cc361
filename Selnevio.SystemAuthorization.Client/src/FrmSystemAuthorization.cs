/*
 * Borderless dialog where the user enters a company auth code and has it checked against the
 * authorization service. The caller assigns ClientInfo before showing it; the setter fills the
 * text box from the record and refreshes how the confirm button looks. On a non-empty result the
 * code and addresses are written back into that same ClientInfo and the dialog closes with OK,
 * which is what ClientInfoMgr then saves; otherwise a message box is shown and the dialog stays
 * open.
 */
using Selnevio.Controls.Ex;
using Selnevio.SystemAuthorization.Client.Entities;
using Selnevio.SystemAuthorization.Entities;
using System;
using System.Collections.Generic;
using Selnevio.Common.Api.Client;
using Selnevio.SystemAuthorization.Api;
using System.ServiceModel;

namespace Selnevio.SystemAuthorization.Client
{
    /// <summary>
    /// 系统授权
    /// </summary>
    public class FrmSystemAuthorization : System.Windows.Forms.Form
    {
        public FrmSystemAuthorization(System.Drawing.Icon icon = null)
        {
            InitializeComponent();
            // Colours are captured after this line so clickEnableChange can restore the button's
            // normal look.
            this.btnVerify.UseVisualStyleBackColor = true;
            this.EnabledForeColor = btnVerify.ForeColor;
            this.EnabledBackColor = btnVerify.BackColor;
            if (icon != null)
                this.Icon = icon;
            this.RegistNoBorderMoving();
            this.RegistClose(btn_close);
            this.RegistMin(btn_min);
        }

        /// <summary>
        /// 可用时前景色
        /// </summary>
        private System.Drawing.Color EnabledForeColor;
        /// <summary>
        /// 可用时背景色
        /// </summary>
        private System.Drawing.Color EnabledBackColor;

        private void txtCode_TextChanged(object sender, EventArgs e)
        {
            clickEnableChange(clickEnable());
        }

        /// <summary>
        /// The button counts as usable when the text box is disabled or holds non-blank text.
        /// </summary>
        private bool clickEnable()
        {
            bool enabled = !txtCode.Enabled;
            if (!enabled)
            {
                enabled = !string.IsNullOrWhiteSpace(txtCode.Text);
            }
            return enabled;
        }
        /// <summary>
        /// Only colours and the cursor change; the button's Enabled flag is left alone, so it can
        /// still be clicked.
        /// </summary>
        private void clickEnableChange(bool enable)
        {
            if (enable)
            {
                btnVerify.Cursor = System.Windows.Forms.Cursors.Default;
                btnVerify.ForeColor = this.EnabledForeColor;
                btnVerify.BackColor = this.EnabledBackColor;
            }
            else
            {
                btnVerify.ForeColor = System.Drawing.Color.DarkGray;
                btnVerify.BackColor = System.Drawing.Color.LightGray;
            }
        }
        /// <summary>
        /// 点击验证按钮
        /// </summary>
        private void btnVerify_Click(object sender, EventArgs e)
        {
            // No path in this class sets the No cursor, so this return is taken only if other code
            // sets it.
            if (btnVerify.Cursor == System.Windows.Forms.Cursors.No)
                return;

            var code = txtCode?.Text?.Trim();
            // Blank input verifies the public code, so a grey button still submits.
            if (string.IsNullOrWhiteSpace(code))
            {
                code = ClientInfoMgr.PublicAuthCode;
            }

            var _auth = ServiceChannelEx.GetApi<IAuthorization>(ServiceType.授权);
            Dictionary<int, string> rlt;
            using (_auth)
            {
                try
                {
                    rlt = _auth.VerifyAuthCode(code, ClientType.App);
                }
                catch (EndpointNotFoundException)
                {
                    System.Windows.Forms.MessageBox.Show(this, "网络异常！", "验证失败");
                    return;
                }
                ServiceChannelEx.Close(_auth);
            }
            if ((rlt?.Count ?? 0) == 0)
            {
                string msg;
                // The message tells apart a failed public code from a failed company code.
                if (code == ClientInfoMgr.PublicAuthCode)
                {
                    msg = "公有服务无效！";
                }
                else
                {
                    msg = "公司账号无效！";
                }
                System.Windows.Forms.MessageBox.Show(this, msg);
            }
            else
            {
                // Writes into the caller's object, so the caller sees the new values without
                // reading the form.
                clientInfo.AuthCode = code;
                ClientInfo.RootUris = rlt;
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.Close();
            }
        }

        private ClientInfo clientInfo;

        /// <summary>
        /// 客户端信息
        /// </summary>
        internal ClientInfo ClientInfo
        {
            get { return clientInfo; }
            // The value must not be null, since changeInfo reads its AuthCode at once.
            set
            {
                this.clientInfo = value;
                changeInfo();
                clickEnableChange(clickEnable());
            }
        }
        /// <summary>
        /// 验证认证码
        /// </summary>
        public Func<string, System.Collections.Generic.Dictionary<int, string>> VerifyAuthCode { get; internal set; }


        private string lastPrivateCode;
        private bool lastIsPrivate;
        private void changeInfo()
        {
            // The public code shows as an empty box; any other code, e.g. "A100", is shown as
            // typed and remembered in lastPrivateCode.
            if (ClientInfo.AuthCode == ClientInfoMgr.PublicAuthCode)
            {
                txtCode.Text = "";
                lastIsPrivate = false;
            }
            else
            {
                lastPrivateCode = txtCode.Text = ClientInfo.AuthCode;
                lastIsPrivate = true;
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmSystemAuthorization));
            this.txtCode = new System.Windows.Forms.TextBox();
            this.labelControl3 = new System.Windows.Forms.Label();
            this.btn_min = new System.Windows.Forms.PictureBox();
            this.btn_close = new System.Windows.Forms.PictureBox();
            this.btnVerify = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.btn_min)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.btn_close)).BeginInit();
            this.SuspendLayout();
            // 
            // txtCode
            // 
            this.txtCode.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCode.Font = new System.Drawing.Font("Tahoma", 12F);
            this.txtCode.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(32)))), ((int)(((byte)(31)))), ((int)(((byte)(53)))));
            this.txtCode.Location = new System.Drawing.Point(24, 58);
            this.txtCode.Name = "txtCode";
            this.txtCode.Size = new System.Drawing.Size(148, 27);
            this.txtCode.TabIndex = 0;
            this.txtCode.TextChanged += new System.EventHandler(this.txtCode_TextChanged);
            // 
            // labelControl3
            // 
            this.labelControl3.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Bold);
            this.labelControl3.ForeColor = System.Drawing.Color.SteelBlue;
            this.labelControl3.Location = new System.Drawing.Point(15, 10);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size(82, 27);
            this.labelControl3.TabIndex = 12;
            this.labelControl3.Text = "公司账号";
            // 
            // btn_min
            // 
            this.btn_min.BackColor = System.Drawing.Color.Transparent;
            this.btn_min.Image = ((System.Drawing.Image)(resources.GetObject("btn_min.Image")));
            this.btn_min.Location = new System.Drawing.Point(207, 10);
            this.btn_min.Name = "btn_min";
            this.btn_min.Size = new System.Drawing.Size(27, 27);
            this.btn_min.TabIndex = 11;
            this.btn_min.TabStop = false;
            this.btn_min.Visible = false;
            // 
            // btn_close
            // 
            this.btn_close.BackColor = System.Drawing.Color.Transparent;
            this.btn_close.ForeColor = System.Drawing.Color.Transparent;
            this.btn_close.Image = ((System.Drawing.Image)(resources.GetObject("btn_close.Image")));
            this.btn_close.Location = new System.Drawing.Point(239, 10);
            this.btn_close.Name = "btn_close";
            this.btn_close.Size = new System.Drawing.Size(27, 27);
            this.btn_close.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.btn_close.TabIndex = 10;
            this.btn_close.TabStop = false;
            // 
            // btnVerify
            // 
            this.btnVerify.BackColor = System.Drawing.Color.White;
            this.btnVerify.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnVerify.Font = new System.Drawing.Font("Tahoma", 10F);
            this.btnVerify.ForeColor = System.Drawing.Color.Black;
            this.btnVerify.Location = new System.Drawing.Point(189, 56);
            this.btnVerify.Name = "btnVerify";
            this.btnVerify.Size = new System.Drawing.Size(61, 31);
            this.btnVerify.TabIndex = 15;
            this.btnVerify.Text = "确  定";
            this.btnVerify.UseVisualStyleBackColor = false;
            this.btnVerify.Click += new System.EventHandler(this.btnVerify_Click);
            // 
            // FrmSystemAuthorization
            // 
            this.AcceptButton = this.btnVerify;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.GhostWhite;
            this.ClientSize = new System.Drawing.Size(276, 111);
            this.Controls.Add(this.btnVerify);
            this.Controls.Add(this.txtCode);
            this.Controls.Add(this.labelControl3);
            this.Controls.Add(this.btn_min);
            this.Controls.Add(this.btn_close);
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "FrmSystemAuthorization";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "系统授权验证";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.Yellow;
            ((System.ComponentModel.ISupportInitialize)(this.btn_min)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.btn_close)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox btn_close;
        private System.Windows.Forms.PictureBox btn_min;
        private System.Windows.Forms.TextBox txtCode;
        private System.Windows.Forms.Label labelControl3;
        private System.Windows.Forms.Button btnVerify;
        private System.ComponentModel.IContainer components = null;
    }
}
