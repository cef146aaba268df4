using System.Windows.Forms;

namespace Quadadex.Util
{
    /// <summary>
    /// 提示信息
    /// </summary>
    public class ShowNotice
    {
        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="msg">错误信息</param>
        public static void ShowError(string msg)
        {
            MessageBox.Show(msg, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
