/*
 * Shows message boxes from any thread. Each call is marshalled with Invoke onto the owner form's
 * thread, and the box is shown with the caption set by Init. Init must run before the owner-less
 * Show, which uses the hidden instance it creates. A static flag reports whether a box is
 * currently open.
 */
using System.Windows.Forms;

namespace Ixririo.Lib {
	public class MessageBoxEx : System.Windows.Forms.Form {
        
        /// <summary>
        /// Hidden form created by Init and used as the owner when no form is given.
        /// </summary>
        private static MessageBoxEx INSTANCE;
        private static string caption;
        private System.ComponentModel.IContainer components;

		internal MessageBoxEx() :
            base() {
			//
			// Windows Form Designer Supporting
			//
			InitializeComponent();
            // Forces the window handle into existence. The form is never shown, and Invoke needs a
            // handle to marshal onto this form's thread.
            this.CreateHandle();
		}

        private static bool IsDlgVisible = false; 

        /// <summary>
        /// The caption is static, so every later box uses the caption from the most recent Init.
        /// </summary>
        public static void Init(string caption) {
            MessageBoxEx.caption = caption;
            MessageBoxEx.INSTANCE = new MessageBoxEx();
        }

        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
            return ShowInternal(INSTANCE, text, buttons, icon);
        }

        public static DialogResult Show(Form owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
            return ShowInternal(owner, text, buttons, icon);
        }

        public static bool IsVisible() {
            return IsDlgVisible;
        }

        private static DialogResult ShowInternal(Form owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
			if (owner.InvokeRequired) {
				// Invoke blocks until the UI thread returns the DialogResult.
				return (DialogResult)(owner.Invoke(new DelegateShowGuiThread(ShowGuiThread), new object[] {owner, text, buttons, icon}));
			} else {
				return ShowGuiThread(owner, text, buttons, icon);
			}
		}

        
        private delegate DialogResult DelegateShowGuiThread(Form owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon);

		private static DialogResult ShowGuiThread(Form owner, string text, MessageBoxButtons buttons, MessageBoxIcon icon) {
            // The owner's TopMost is saved here, set false then true while the box shows, and
            // restored afterwards.
            bool bakTopMost = owner.TopMost;
            owner.TopMost = false;  // hack
            owner.TopMost = true;    // hack

            // Single static flag that is true only while MessageBox.Show is running.
            IsDlgVisible = true;
            DialogResult result = System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
            IsDlgVisible = false;
            owner.TopMost = bakTopMost;    // hack
            return result;
		}


		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose(bool disposing ){
			if( disposing ) {
				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent() {
			this.SuspendLayout();
			//
			// MessageBoxEx
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "MessageBoxEx";
			this.ShowInTaskbar = false;
			this.Text = "MessageBoxEx";
            this.TopMost = true;

			this.ResumeLayout(false);
		}
		#endregion 
	}
}
