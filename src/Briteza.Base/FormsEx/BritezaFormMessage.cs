using System.Windows.Forms;

namespace Briteza.Base.FormsEx
{
    /// <summary>
    /// 消息类型
    /// </summary>
    public enum emMessageType
    {
        Info
    }

    /// <summary>
    /// 平台消息框
    /// </summary>
    public static class BritezaFormMessage
    {
        public static void Show(string _strMsg, emMessageType _msgType)
        {
            MessageBox.Show(_strMsg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
