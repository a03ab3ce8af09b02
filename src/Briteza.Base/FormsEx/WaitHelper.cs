/*
 * Shows a small always-on-top progress window as soon as it is built, so a long task on the UI
 * thread can report its message and progress. Each update pumps pending window messages with
 * Application.DoEvents, which lets the window repaint while the caller keeps the thread busy. The
 * caller either drives the bar directly or lets it loop with AutoScroll, and Finish stops the loop
 * and closes the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Briteza.Base.FormsEx
{
    /// <summary>
    /// 等待窗口：非模态，显示提示信息与进度条，创建即显示
    /// </summary>
    public class WaitHelper
    {
        private readonly Form m_form;
        private readonly Label m_lblMsg;
        private readonly ProgressBar m_progressBar;
        /// <summary>
        /// A Windows Forms timer, so it ticks on the UI thread and only while messages are pumped,
        /// as _Refresh does.
        /// </summary>
        private readonly Timer m_timerAutoScroll;

        public WaitHelper()
        {
            m_lblMsg = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            m_progressBar = new ProgressBar { Dock = DockStyle.Bottom, Height = 24, Step = 1 };
            m_form = new Form
            {
                Text = "请稍候",
                ClientSize = new Size(360, 72),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true
            };
            m_form.Controls.Add(m_lblMsg);
            m_form.Controls.Add(m_progressBar);
            m_timerAutoScroll = new Timer();
            m_timerAutoScroll.Tick += (sender, e) =>
            {
                // Wraps from Maximum back to Minimum: with range 0..3 the bar runs 0, 1, 2, 3, 0,
                // and so on.
                m_progressBar.Value = m_progressBar.Value < m_progressBar.Maximum ? m_progressBar.Value + 1 : m_progressBar.Minimum;
            };
            // Show is non-modal and returns at once. The refresh after it lets the window paint
            // before the constructor returns.
            m_form.Show();
            _Refresh();
        }

        public void ResetMsg(string _strMsg)
        {
            m_lblMsg.Text = _strMsg;
            _Refresh();
        }

        public void SetMin(int _nMin)
        {
            m_progressBar.Minimum = _nMin;
        }

        public void SetMax(int _nMax)
        {
            m_progressBar.Maximum = _nMax;
        }

        public void SetPos(int _nPos)
        {
            // ProgressBar throws if the value lies outside Minimum..Maximum, so set the range
            // before the position.
            m_progressBar.Value = _nPos;
            _Refresh();
        }

        public void StepIt()
        {
            m_progressBar.PerformStep();
            _Refresh();
        }

        /// <summary>
        /// 进度条自行滚动（用于不知道总量的工作）
        /// </summary>
        /// <param name="_nMax">滚动的最大值</param>
        /// <param name="_nInterval">每步间隔（毫秒）</param>
        public void AutoScroll(int _nMax, int _nInterval)
        {
            // Changes only the maximum. An interval below 1 makes the timer throw, and the bar
            // keeps looping until Finish.
            m_progressBar.Maximum = _nMax;
            m_timerAutoScroll.Interval = _nInterval;
            m_timerAutoScroll.Start();
            _Refresh();
        }

        /// <summary>
        /// 关闭窗口，可多次调用
        /// </summary>
        public void Finish()
        {
            m_timerAutoScroll.Stop();
            // A non-modal form is disposed when closed, so this check makes later calls do
            // nothing.
            if (!m_form.IsDisposed)
            {
                m_form.Close();
            }
        }

        private void _Refresh()
        {
            if (!m_form.IsDisposed)
            {
                Application.DoEvents();
            }
        }
    }
}
