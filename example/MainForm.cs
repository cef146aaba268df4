/*
 * Shows the product table in a grid, with two buttons beneath it that check every row or invert
 * the checks. The constructor fills the grid from SqlHelper.GetDataSet. Once the form loads,
 * SetControl turns off column sorting, leaves only the 选择 column editable and centres the text.
 * Both buttons share one handler, which passes the sender to SetControl.SelectAndUnSelect. The
 * button names btnChoose and btnUnchoose then decide whether all rows are checked or inverted.
 */
using System;
using System.Windows.Forms;
using Quadadex.Util;
using Quadadex.Util.DBUtil;

namespace Quadadex.Util.Example
{
    /// <summary>
    /// 商品列表：宿主程序通过SqlHelper取数，通过SetControl设置明细
    /// </summary>
    public class MainForm : Form
    {
        private DataGridView dgvProduct = new DataGridView { Name = "dgvProduct", Dock = DockStyle.Fill, AllowUserToAddRows = false };

        public MainForm()
        {
            Text = "商品";
            ClientSize = new System.Drawing.Size(460, 200);
            var btnChoose = new Button { Name = "btnChoose", Text = "全选" };
            var btnUnchoose = new Button { Name = "btnUnchoose", Text = "反选" };
            btnChoose.Click += btnSelect_Click;
            btnUnchoose.Click += btnSelect_Click;
            var pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            pnlButtons.Controls.AddRange(new Control[] { btnChoose, btnUnchoose });
            Controls.Add(dgvProduct);
            Controls.Add(pnlButtons);
            // The aliases become the grid's column headers. setReadOnly matches the header 选择, so
            // renaming that alias would leave every column read-only.
            dgvProduct.DataSource = SqlHelper.GetDataSet("SELECT chosen AS 选择, code AS 编号, name AS 名称, price AS 单价 FROM product ORDER BY code", "product").Tables["product"];
            Load += delegate
            {
                SetControl.setUnAutoSort(dgvProduct);
                SetControl.setReadOnly(dgvProduct, "选择");
                SetControl.SetDgvCellTextCenter(dgvProduct);
            };
        }

        private void btnSelect_Click(object sender, EventArgs e)
        {
            SetControl.SelectAndUnSelect(sender, dgvProduct);
        }

        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
