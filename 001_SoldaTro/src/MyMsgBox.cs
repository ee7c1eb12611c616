/*
 * Builds small modal dialogs in code. Every public entry point calls Create for the form and then
 * shows it with ShowDialog, which blocks the calling thread until the box closes. The box is
 * disposed afterwards. The owner overload first moves itself onto the owner's UI thread. The timer
 * variant also closes its own box after AutoCloseInterval.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SoldaTro
{
    /// <summary>
    /// 自訂按鈕文字的模態提示框。視窗標題即 caption，其他線程可用 FindWindow(null, caption) + WM_CLOSE 關閉。
    /// </summary>
    public static class MyMsgBox
    {
        public enum MyButtons { OKCancel, RetryCancel }

        public enum MyIcon { Information }

        /// <summary>
        /// The "uploading" box closes itself after 5 minutes, like the callers' own timers.
        /// </summary>
        private const int AutoCloseInterval = 300000;

        public static DialogResult Show(string text, string caption, MyButtons buttons, MyIcon icon, string[] buttonTexts)
        {
            // The information icon is drawn only for MyIcon.Information. That is the enum's only
            // value, so this overload always shows it.
            using (Form box = Create(text, caption, buttons, buttonTexts, icon == MyIcon.Information))
            {
                return box.ShowDialog();
            }
        }

        /// <summary>
        /// Called from worker threads: the box is shown on the owner's thread, and the caller waits for the answer.
        /// </summary>
        public static DialogResult Show(Form owner, string text, string caption, MyButtons buttons, string[] buttonTexts)
        {
            // When called off the UI thread, the same overload is re-entered on the owner's thread
            // through Invoke. The worker blocks there until that run returns the DialogResult.
            if (owner != null && owner.InvokeRequired)
            {
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => Show(owner, text, caption, buttons, buttonTexts)));
            }
            using (Form box = Create(text, caption, buttons, buttonTexts, false))
            {
                return box.ShowDialog(owner);
            }
        }

        /// <summary>
        /// A box without buttons that blocks until it is closed (by the user or by WM_CLOSE).
        /// </summary>
        public static void ShowMessageBox(string text, string caption)
        {
            using (Form box = Create(text, caption, null, null, false))
            {
                box.ShowDialog();
            }
        }

        public static void ShowMessageBoxWithTimer(string text, string caption)
        {
            using (Form box = Create(text, caption, null, null, false))
            using (Timer timer = new Timer { Interval = AutoCloseInterval })
            {
                // A WinForms timer ticks on the UI thread while ShowDialog's modal loop runs, so
                // Close can be called here. Leaving the using block disposes both the timer and
                // the box.
                timer.Tick += (s, e) => box.Close();
                timer.Start();
                box.ShowDialog();
            }
        }

        /// <summary>
        /// A null buttons argument gives a box with no buttons, which only Close or WM_CLOSE can
        /// end.
        /// </summary>
        private static Form Create(string text, string caption, MyButtons? buttons, string[] buttonTexts, bool showIcon)
        {
            Form box = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 0, 20, 20)
            };
            int left = 20;
            if (showIcon)
            {
                box.Controls.Add(new PictureBox { Image = SystemIcons.Information.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(20, 20) });
                // With an icon, the text and buttons shift right to x = 70, leaving room for the
                // 20 px margin and the icon.
                left = 70;
            }
            Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), Location = new Point(left, 28) };
            box.Controls.Add(label);
            if (buttons != null)
            {
                // Index 0 is the accept result (OK or Retry) and index 1 is Cancel. buttonTexts is
                // matched by index, so it needs at least two entries.
                DialogResult[] results = buttons == MyButtons.OKCancel
                    ? new[] { DialogResult.OK, DialogResult.Cancel }
                    : new[] { DialogResult.Retry, DialogResult.Cancel };
                // The buttons sit 110 px apart below the label. With no icon and a 40 px label,
                // they land at x = 20 and 130, y = 28 + 40 + 20 = 88. A label under 24 px still
                // puts them at y = 72.
                for (int i = 0; i < results.Length; i++)
                {
                    Button button = new Button
                    {
                        Text = buttonTexts[i],
                        DialogResult = results[i],
                        AutoSize = true,
                        MinimumSize = new Size(100, 32),
                        Location = new Point(left + i * 110, 28 + Math.Max(label.PreferredSize.Height, 24) + 20)
                    };
                    box.Controls.Add(button);
                }
                // The last two controls added are the two buttons. So Enter gives the first result
                // and Esc gives Cancel.
                box.AcceptButton = (Button)box.Controls[box.Controls.Count - 2];
                box.CancelButton = (Button)box.Controls[box.Controls.Count - 1];
            }
            return box;
        }
    }
}
