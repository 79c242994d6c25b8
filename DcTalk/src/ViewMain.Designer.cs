namespace DcTalk
{
    partial class ViewMain
    {
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewMain));
            this.btnBouyomi = new System.Windows.Forms.Button();
            this.dgvComment = new System.Windows.Forms.DataGridView();
            this.clmCommentMovieTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clmCommentText = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clmCommentDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.lblMovieTitle = new System.Windows.Forms.Label();
            this.txtMovieTitle = new System.Windows.Forms.TextBox();
            this.txtMovieTime = new System.Windows.Forms.TextBox();
            this.cmbTarget = new System.Windows.Forms.ComboBox();
            this.lblTarget = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.dgvComment)).BeginInit();
            this.SuspendLayout();
            // 
            // btnBouyomi
            // 
            this.btnBouyomi.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBouyomi.Location = new System.Drawing.Point(195, 9);
            this.btnBouyomi.Name = "btnBouyomi";
            this.btnBouyomi.Size = new System.Drawing.Size(139, 34);
            this.btnBouyomi.TabIndex = 12;
            this.btnBouyomi.Text = "棒読みちゃん動作確認";
            this.btnBouyomi.UseVisualStyleBackColor = true;
            this.btnBouyomi.Click += new System.EventHandler(this.btnBouyomi_Click);
            // 
            // dgvComment
            // 
            this.dgvComment.AllowUserToAddRows = false;
            this.dgvComment.AllowUserToDeleteRows = false;
            this.dgvComment.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgvComment.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvComment.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.clmCommentMovieTime,
            this.clmCommentText,
            this.clmCommentDate});
            this.dgvComment.Location = new System.Drawing.Point(12, 88);
            this.dgvComment.Name = "dgvComment";
            this.dgvComment.ReadOnly = true;
            this.dgvComment.RowHeadersVisible = false;
            this.dgvComment.RowTemplate.Height = 21;
            this.dgvComment.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvComment.Size = new System.Drawing.Size(319, 203);
            this.dgvComment.TabIndex = 1;
            this.dgvComment.TabStop = false;
            // 
            // clmCommentMovieTime
            // 
            this.clmCommentMovieTime.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.clmCommentMovieTime.HeaderText = "時間";
            this.clmCommentMovieTime.Name = "clmCommentMovieTime";
            this.clmCommentMovieTime.ReadOnly = true;
            this.clmCommentMovieTime.Width = 60;
            // 
            // clmCommentText
            // 
            this.clmCommentText.HeaderText = "コメント";
            this.clmCommentText.Name = "clmCommentText";
            this.clmCommentText.ReadOnly = true;
            this.clmCommentText.Width = 600;
            // 
            // clmCommentDate
            // 
            dataGridViewCellStyle1.Format = "M";
            dataGridViewCellStyle1.NullValue = null;
            this.clmCommentDate.DefaultCellStyle = dataGridViewCellStyle1;
            this.clmCommentDate.HeaderText = "日";
            this.clmCommentDate.Name = "clmCommentDate";
            this.clmCommentDate.ReadOnly = true;
            this.clmCommentDate.Width = 60;
            // 
            // lblMovieTitle
            // 
            this.lblMovieTitle.AutoSize = true;
            this.lblMovieTitle.Location = new System.Drawing.Point(10, 55);
            this.lblMovieTitle.Name = "lblMovieTitle";
            this.lblMovieTitle.Size = new System.Drawing.Size(29, 12);
            this.lblMovieTitle.TabIndex = 3;
            this.lblMovieTitle.Text = "動画";
            // 
            // txtMovieTitle
            // 
            this.txtMovieTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMovieTitle.Location = new System.Drawing.Point(45, 52);
            this.txtMovieTitle.Name = "txtMovieTitle";
            this.txtMovieTitle.ReadOnly = true;
            this.txtMovieTitle.Size = new System.Drawing.Size(225, 19);
            this.txtMovieTitle.TabIndex = 4;
            this.txtMovieTitle.TabStop = false;
            // 
            // txtMovieTime
            // 
            this.txtMovieTime.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMovieTime.Location = new System.Drawing.Point(276, 52);
            this.txtMovieTime.Name = "txtMovieTime";
            this.txtMovieTime.ReadOnly = true;
            this.txtMovieTime.Size = new System.Drawing.Size(58, 19);
            this.txtMovieTime.TabIndex = 5;
            this.txtMovieTime.TabStop = false;
            this.txtMovieTime.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // cmbTarget
            // 
            this.cmbTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTarget.FormattingEnabled = true;
            this.cmbTarget.Items.AddRange(new object[] {
            "両方",
            "ニコニコ動画のみ",
            "にっこりコメントのみ",
            "無効"});
            this.cmbTarget.Location = new System.Drawing.Point(45, 17);
            this.cmbTarget.Name = "cmbTarget";
            this.cmbTarget.Size = new System.Drawing.Size(121, 20);
            this.cmbTarget.TabIndex = 11;
            this.cmbTarget.SelectedIndexChanged += new System.EventHandler(this.cmbTarget_SelectedIndexChanged);
            // 
            // lblTarget
            // 
            this.lblTarget.AutoSize = true;
            this.lblTarget.Location = new System.Drawing.Point(10, 20);
            this.lblTarget.Name = "lblTarget";
            this.lblTarget.Size = new System.Drawing.Size(29, 12);
            this.lblTarget.TabIndex = 23;
            this.lblTarget.Text = "対象";
            // 
            // ViewMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(342, 302);
            this.Controls.Add(this.lblTarget);
            this.Controls.Add(this.cmbTarget);
            this.Controls.Add(this.txtMovieTime);
            this.Controls.Add(this.txtMovieTitle);
            this.Controls.Add(this.lblMovieTitle);
            this.Controls.Add(this.dgvComment);
            this.Controls.Add(this.btnBouyomi);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ViewMain";
            this.Text = "動画コメントTalk";
            ((System.ComponentModel.ISupportInitialize)(this.dgvComment)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnBouyomi;
        private System.Windows.Forms.DataGridView dgvComment;
        private System.Windows.Forms.Label lblMovieTitle;
        private System.Windows.Forms.TextBox txtMovieTitle;
        private System.Windows.Forms.TextBox txtMovieTime;
        private System.Windows.Forms.ComboBox cmbTarget;
        private System.Windows.Forms.Label lblTarget;
        private System.Windows.Forms.DataGridViewTextBoxColumn clmCommentMovieTime;
        private System.Windows.Forms.DataGridViewTextBoxColumn clmCommentText;
        private System.Windows.Forms.DataGridViewTextBoxColumn clmCommentDate;

    }
}
