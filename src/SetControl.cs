/*
 * Static helpers for WinForms screens that act directly on the controls passed in and keep no
 * state of their own. They configure DataGridView columns, tick or untick the first column, find
 * duplicate or blank rows, and delete selected rows after confirmation. They also clear or disable
 * the controls of a container, find controls and tree nodes by name, bind ComboBoxes, and place an
 * editing control over the current grid cell. Most grid helpers first count data rows by
 * subtracting one when AllowUserToAddRows is true, so the placeholder new row at the end is
 * skipped. SelectAndUnSelect routes button and menu clicks, by the sender's type name and control
 * name, to SelectDgv.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace Quadadex.Util
{
    /// <summary>
    /// 设置控件属性时使公用程序
    /// </summary>
    public class SetControl
    {
        /// <summary>
        /// 禁止列自动排序
        /// </summary>
        /// <param name="dgv"></param>
        public static void setUnAutoSort(System.Windows.Forms.DataGridView dgv)
        {
            // Every column is made NotSortable, so clicking a header no longer reorders the rows.
            for (int i = 0; i < dgv.Columns.Count; i++)
            {
                dgv.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;  
            }
        }

        /// <summary>
        /// 设置明细明中为只读列，参数为可编辑的列
        /// </summary>
        /// <param name="dgv"></param>
        public static void setReadOnly(DataGridView dgv, params string[] strColName)
        {
            // Every column is first made read-only. Columns whose HeaderText, not Name, exactly
            // matches one of the given strings are then made editable and tinted LightCyan. With
            // no strings the whole grid becomes read-only. The colour of the other columns is not
            // reset.
            for (int i = 0; i < dgv.Columns.Count; i++)
            {
                dgv.Columns[i].ReadOnly = true;
                for (int j = 0; j < strColName.Length; j++)
                {
                    if (dgv.Columns[i].HeaderText == strColName[j])
                    {
                        dgv.Columns[i].ReadOnly = false;
                        dgv.Columns[i].DefaultCellStyle.BackColor = System.Drawing.Color.LightCyan;
                    }
                }
            }
        }
        /// <summary>
        /// 删除明细中的""和null
        /// </summary>
        /// <param name="dgv"></param>
        /// <param name="colName"></param>
        public static void deleteSpaceInDgv(DataGridView dgv, string colName)
        {
            // Leaves out the placeholder new row; for example 5 grid rows with AllowUserToAddRows
            // give 4 data rows.
            int rowCount = dgv.AllowUserToAddRows ? dgv.RowCount - 1 : dgv.RowCount;
            if (rowCount > 0)
            {
                for (int i = 0; i < rowCount; i++)
                {
                    // DBNull.Value also matches, because its ToString is empty. A cell holding
                    // only spaces is kept.
                    if (dgv[colName, i].Value == null || dgv[colName, i].Value.ToString() == "")
                    {
                        // After RemoveAt the next row moves into index i. Decrementing i re-checks
                        // that index, and decrementing rowCount keeps the bound on data rows. For
                        // rows A, empty, B: index 1 is removed, B moves to 1, i goes back to 0,
                        // and the next pass checks B at index 1.
                        dgv.Rows.RemoveAt(i);
                        rowCount--;
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// 全选
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="dgv"></param>
        public static void SelectAndUnSelect(object sender, DataGridView dgv)
        {
            Control ctrl = null;
            ToolStripMenuItem tsmi = null;
            try
            {
                // Commits a cell that is still being edited, so a half-edited checkbox does not
                // overwrite the values SelectDgv sets.
                dgv.EndEdit();
                // Compares the exact type name, so a class derived from Button does not match.
                // Only the names btnChoose and btnUnchoose act; other buttons are ignored.
                if (sender.GetType().Name == "Button")
                {
                    ctrl = (Control)sender;
                    switch (ctrl.Name)
                    {
                        case "btnChoose"://全选
                            SelectDgv(dgv, "choose", 0);
                            break;
                        case "btnUnchoose":
                            SelectDgv(dgv, "unchoose", 0);
                            break;
                    }
                }
                // Only menu items named tsmiSelect and tsmiUnSelect act.
                if (sender.GetType().Name == "ToolStripMenuItem")
                {
                    tsmi = (ToolStripMenuItem)sender;//当DataGirdView右键，选择全选或全不选
                    switch (tsmi.Name)
                    {
                        case "tsmiSelect"://全选
                            SelectDgv(dgv, "choose", 0);
                            break;
                        case "tsmiUnSelect":
                            SelectDgv(dgv, "unchoose", 0);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported through ShowNotice.ShowError with its message and not
                // passed on to the caller.
                ShowNotice.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// 用于将dgv的某一列用选中或反选
        /// </summary>
        /// <param name="dgv"></param>
        /// <param name="option">操作类型，choose选中，unchoose反选</param>
        public static bool SelectDgv(DataGridView dgv, string option, int i)
        {
            // Column 0 is handled from row i to the last data row, one row a pass of the loop. It
            // returns false when called with i already at the data row count or with an empty option.
            int rowCount = dgv.AllowUserToAddRows ? dgv.RowCount - 1 : dgv.RowCount;
            if (rowCount == i)
                return false;
            if (option == "")
                return false;
            while (rowCount != i)
                switch (option)
                {
                    // Sets column 0 to true in each row from i to the last data row.
                    case "choose":
                        dgv[0, i].Value = true;
                        i++;
                        break;
                    case "unchoose":
                        try
                        {
                            // Inverts each checkbox: true becomes false and false becomes true.
                            dgv[0, i].Value = !(bool)dgv[0, i].Value;
                            i++;
                        }
                        catch
                        {
                            // Reached when the value is not a bool, for example null or DBNull,
                            // and the cell is then ticked. Values true, null, false become false,
                            // true, true.
                            dgv[0, i].Value = true;
                            i++;
                        }
                        break;
                }
            return true;
        }

        /// <summary>
        /// 清空容器中所有可用的文本框
        /// </summary>
        /// <param name="con">容器</param>
        public static void ClearText(Control.ControlCollection con)
        {
            // Only direct children of the collection are visited, and only controls whose type is
            // exactly TextBox, so nested and derived boxes are untouched. Disabled boxes keep
            // their text.
            foreach (Control ctrl in con)
            {
                if (ctrl.GetType().Name == "TextBox" && ctrl.Enabled == true)
                {
                    (ctrl as TextBox).Clear();
                }
            }
        }

        /// <summary>
        /// 清空容器中的所有文本框
        /// </summary>
        /// <param name="Con"></param>
        public static void ClearControl(Control.ControlCollection Con)
        {
            // Direct children only. Visible TextBox, MaskedTextBox and ComboBox controls are
            // emptied, each matched by exact type name. A hidden one keeps its contents.
            foreach (Control ctrl in Con)
            {
                if (ctrl.GetType().Name == "TextBox" && ctrl.Visible == true)
                {
                    ((TextBox)ctrl).Clear();
                }
                if (ctrl.GetType().Name == "MaskedTextBox" && ctrl.Visible == true)
                {
                    ((MaskedTextBox)ctrl).Clear();
                }
                if (ctrl.GetType().Name == "ComboBox" && ctrl.Visible == true)
                {
                    ctrl.Text = "";
                }
                // Unlike the cases above, a DateTimePicker is reset to the current date and time
                // even when hidden.
                if (ctrl.GetType().Name == "DateTimePicker")
                {
                    ((DateTimePicker)ctrl).Value = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 遍历容器中是否存在名称为的控件
        /// </summary>
        /// <param name="Con">容器</param>
        /// <param name="controlName">控件名称</param>
        /// <returns></returns>
        public static Control FindControl(Control.ControlCollection Con, string controlName)
        {
            // Depth-first search by exact, case-sensitive Name. It descends only into Panel and
            // GroupBox controls, including their subclasses because of the is checks, and returns
            // the first match or null.
            Control ctr = null;
            foreach (Control ctrl in Con)
            {
                if (ctrl.Name.Equals(controlName))
                {
                    ctr = ctrl;
                    break;
                }
                if (ctrl is Panel)
                {
                    ctr = FindControl(ctrl.Controls, controlName);
                }
                else if (ctrl is GroupBox)
                {
                    ctr = FindControl(ctrl.Controls, controlName);
                }
                // Stops at the first nested match so a later sibling cannot overwrite it.
                if (ctr != null)
                    break;
            }
            return ctr;
        }

        /// <summary>
        /// 设置容器Control只读,Con.Enabled = false;
        /// </summary>
        /// <param name="Con"></param>
        public static void SetControlReadOnly(Control.ControlCollection Con)
        {
            // Disables each direct child and sets its text colour to black. Nested controls are
            // not changed one by one, but they cannot be used while their parent is disabled.
            foreach (Control c in Con)
            {
                c.Enabled = false;
                c.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// 设置datagridview列名，列宽为指定值
        /// </summary>
        /// <param name="dgvData">dgvData</param>
        /// <param name="column">列名</param>
        /// <param name="headText">设置列标题</param>
        /// <param name="width">指定的列宽</param>
        public static void SetDgvColumns(DataGridView dgvData, string column, string headText, int width)
        {
            // The column is looked up by Name. An unknown name gives null from the indexer, and
            // setting HeaderText on it throws.
            dgvData.Columns[column].HeaderText = headText;
            dgvData.Columns[column].Width = width;
        }

        /// <summary>
        /// 按名称查找树节点
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="treeView"></param>
        /// <returns></returns>
        public static TreeNode CallFindNode(string nodeName, TreeView treeView)
        {
            // Searches each root's subtree in turn and returns the first node whose Name, not
            // Text, equals nodeName, or null.
            foreach (TreeNode tn in treeView.Nodes)
            {
                TreeNode node = FindTreeNode(nodeName, tn);
                if (node != null)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// 查找treeNode
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="tnParent"></param>
        /// <returns></returns>
        private static TreeNode FindTreeNode(string nodeName, TreeNode tnParent)
        {
            // Pre-order: the node itself is checked before its children, and the first match in
            // any child subtree ends the loop.
            if (tnParent == null)
                return null;

            if (tnParent.Name == nodeName)
                return tnParent;

            TreeNode tnRet = null;
            foreach (TreeNode tn in tnParent.Nodes)
            {
                tnRet = FindTreeNode(nodeName, tn);
                if (tnRet != null)
                    break;
            }

            return tnRet;
        }
        #region 方法一

        /// <summary>
        /// 限制只能输入数字键、退格键和小数点
        /// </summary>
        /// <param name="e">按键事件</param>
        public static void limitInput(KeyPressEventArgs e)
        {
            // Meant for a KeyPress handler. Setting Handled drops the key, so only digits,
            // backspace (Keys.Back, value 8) and '.' reach the control.
            if (e.KeyChar < '0' || e.KeyChar > '9')////只允许输入数字
            {
                if (e.KeyChar != (char)Keys.Back && e.KeyChar != '.')//8删除键，'.'小数点
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// 设置ComboBox的数据源
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="cbx"></param>
        /// <param name="strDisplay"></param>
        /// <param name="valueMember"></param>
        public static void BindCbxDS(DataTable dt, ComboBox cbx, string strDisplay, string valueMember)
        {
            cbx.DataSource = dt;
            cbx.ValueMember = valueMember;
            cbx.DisplayMember = strDisplay;
        }

        /// <summary>
        /// 设置DataGridView中所有单元格文本显示位置居中
        /// </summary>
        /// <param name="dgv"></param>
        public static void SetDgvCellTextCenter(DataGridView dgv)
        {
            // Centers both the header cell and the data cells of every column.
            for (int i = 0; i < dgv.Columns.Count; i++)
            {
                dgv.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;//设置显示文本居中
                dgv.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
        }

        /// <summary>
        /// 复制DataRow[]到指定得DataTable
        /// </summary>
        /// <param name="drResult">数据集</param>
        /// <param name="dtTarget">目标数据集</param>
        public static void CopyDataRowArray2Dt(DataRow[] drResult, DataTable dtTarget)
        {
            // Copies by column position for each target column, so each source row needs at least
            // as many columns as dtTarget, in the same order.
            DataRow dtRow = null;
            foreach (DataRow dr in drResult)
            {
                dtRow =  dtTarget.NewRow();
                for (int i = 0; i < dtTarget.Columns.Count; i++)
                {
                    dtRow[i] = dr[i];
                }
                dtTarget.Rows.Add(dtRow);
            }
            // Marks every row in dtTarget as Unchanged, including rows that were there before. A
            // DataAdapter update afterwards sends no inserts for the copied rows.
            dtTarget.AcceptChanges();
        }


        /// <summary>
        /// 设置当前单元格
        /// </summary>
        /// <param name="dgv"></param>
        /// <param name="cellName"></param>
        /// <param name="rowIndex"></param>
        public static void setDGVCurrentCell(DataGridView dgv, string cellName, int rowIndex)
        {
            // The current cell is set only when there is at least one data row; rowIndex itself is
            // not checked against the count.
            int rowCount = dgv.AllowUserToAddRows ? dgv.RowCount - 1 : dgv.RowCount;
            if (rowCount > 0)
            {
                dgv.CurrentCell = dgv[cellName, rowIndex];
            }                        
        }

        /// <summary>
        /// 获取当前月份第一天和最后一天
        /// </summary>
        public static void setDateTimePicker(out DateTime dtStart, out DateTime dtEnd)
        {
            DateTime dtNow = DateTime.Now;
            // dtStart is the first day of the current month, and both dates keep the current time
            // of day. dtEnd is the day before the first day of next month: on 31 January, 1
            // February - 1 = 31 January.
            dtStart = dtNow.AddDays(1 - dtNow.Day);
            dtEnd = dtStart.AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// 检查指定的两列数据在DataGirdView中是否有重复
        /// </summary>
        /// <param name="dgv">DataGridView</param>
        /// <param name="colName1">第一列列名</param>
        /// <param name="colName2">第二列列名</param>
        /// <returns>检测结果</returns>
        public static string IsRepeatInDGV(DataGridView dgv, string colName1, string colName2)
        {
            // Compares every ordered pair of data rows on the ToString of both columns; every cell
            // in both columns must hold a value. Example: if rows 1 and 3 match, i=0 finds j=2,
            // the current cell moves to row 3 and the message names rows 1 and 3.
            bool bRepeat = false;
            int iGetFirst = 0, iGetSecond = 0;
            int rowCount = dgv.AllowUserToAddRows ? dgv.RowCount - 1 : dgv.RowCount;
            if (rowCount > 1)
            {
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < rowCount; j++)
                    {
                        // For a given i the inner loop keeps going after a match, so the last
                        // matching j is the one reported and selected.
                        if (i != j && dgv[colName1, i].Value.ToString() == dgv[colName1, j].Value.ToString() && dgv[colName2, i].Value.ToString() == dgv[colName2, j].Value.ToString())
                        {
                            // Moves the grid's focus to the duplicate row so the user can see it.
                            dgv.CurrentCell = dgv[colName2, j];
                            bRepeat = true;
                            iGetFirst = i + 1;
                            iGetSecond = j + 1;
                        }
                    }
                    if (bRepeat)
                        break;
                }
            }
            if (bRepeat)
            {
                // Row numbers in the message are 1-based.
                return "第" + iGetFirst+ "行的[" + colName1 + "]、[" + colName2 + "]与第" + iGetSecond + "行的数据相重复，请检查数据重新确认保存!";
            }
            // Empty text means no duplicate, which includes grids with fewer than two data rows.
            return "";
        }

        /// <summary>
        /// 检查指定列在DataGirdView中是否有重复
        /// </summary>
        /// <param name="dgv">DataGridView</param>
        /// <param name="colName">列名</param>
        /// <returns>检测结果</returns>
        public static string IsRepeatInDGV(DataGridView dgv, string colName)
        {
            // Rows whose cell is null or empty are never used as the first row of a pair. A null
            // second cell is skipped, and an empty one cannot equal a non-empty first value. This
            // overload does not move the current cell.
            bool bRepeat = false;
            int iGetFirst = 0, iGetSecond = 0;
            int rowCount = dgv.AllowUserToAddRows ? dgv.RowCount - 1 : dgv.RowCount;
            if (rowCount > 1)
            {
                for (int i = 0; i < rowCount; i++)
                {
                    if (dgv[colName, i].Value != null && dgv[colName, i].Value.ToString() != "")
                    {
                        for (int j = 0; j < rowCount; j++)
                        {
                            if (i != j && dgv[colName, j].Value != null && dgv[colName, i].Value.ToString() == dgv[colName, j].Value.ToString())
                            {
                                bRepeat = true;
                                iGetFirst = i + 1;
                                iGetSecond = j + 1;
                            }
                        }
                        if (bRepeat)
                            break;
                    }
                }
            }
            if (bRepeat)
            {
                return "第" + iGetFirst + "行的[" + colName + "]与第" + iGetSecond + "行的数据相重复，请检查数据重新确认保存!";
            }
            return "";
        }

        /// <summary>
        /// 用于删除dgv中选中的行
        /// </summary>
        /// <param name="dgv"></param>
        /// <param name="text">Hidden列</param>
        /// <param name="option">空编辑状态，add</param>
        /// <param name="tspLbl"></param>
        public static void Ask4MultiDelInDgv(DataGridView dgv,string text, string option, ToolStripLabel tspLbl)
        {
            // An empty option means the screen is not in an editing state; the user is told so in
            // the label and nothing is removed.
            if (option == "")
            {
                tspLbl.Text = "在非编辑状态下不能删除数据!";
                return;
            }
            int count = dgv.SelectedRows.Count;
            if (count == 0)
            {
                tspLbl.Text = "请正确定选择要删除的记录!";
                return;
            }
            // The confirmation shows how many rows are selected.
            if (MessageBox.Show("确认删除选中的" + count.ToString() + "条记录吗？", "请确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Removing a row also removes it from SelectedRows, so index 0 always refers to
                // the next selected row still in the grid. Rows are removed from the grid only.
                for (int i = 0; i < count; i++)
                {
                    // Stops at the first selected row whose 'text' column is null, and returns at
                    // one that is empty. Rows already removed by then stay removed.
                    if (dgv[text, dgv.SelectedRows[0].Index].Value == null)
                        break;
                    if (dgv[text, dgv.SelectedRows[0].Index].Value.ToString() == string.Empty)
                    {
                        return;
                    }
                    else
                    {
                        dgv.Rows.Remove(dgv.SelectedRows[0]);
                    }
                }
            }
        }

        /// <summary>
        /// 判断是否允许删除子项
        /// </summary>
        /// <param name="option">操作类型add，edit</param>
        /// <param name="tsbLbl">tool状态条</param>
        /// <param name="e">关闭行为参数</param>
        /// <returns></returns>
        public static bool IsCanOpen(string option, ToolStripLabel tsbLbl, CancelEventArgs e)
        {
            // With an empty option, the event is cancelled, the label shows the message and false
            // is returned. Any exception also cancels the event and returns false.
            bool canOpen = true;
            try
            {
                if (option == string.Empty)
                {
                    canOpen = false;
                    e.Cancel = true;
                    tsbLbl.Text = "只能在编辑状态下可删除明细";
                }
            }
            catch
            {
                tsbLbl.Text = "单击右键删除时出错!";
                e.Cancel = true;
                canOpen = false;
            }
            return canOpen;
        }

        /// <summary>
        /// 控件在DataGirdView定位
        /// </summary>
        /// <param name="ctrl">已加载的控件</param>
        /// <param name="dgv">dgv</param>
        /// <param name="colName">原控件对应Dgv的列名</param>
        /// <param name="strCurColName">目标的名称</param>
        public static void AddControl2Dgv(Control ctrl, DataGridView dgv, string colName, string strCurColName)
        {
            // The control is shown only when the grid is editable and colName equals
            // strCurColName; otherwise it is hidden and left where it is.
            Rectangle r = new Rectangle();
            if (dgv.ReadOnly == false && colName == strCurColName)//如果被选中的行不是只读行才可以编辑
            {
                ctrl.Visible = true;
                // With cutOverflow false the rectangle has the full cell size even when the cell
                // is partly scrolled out. Its coordinates are in dgv's own client area, so the
                // control lines up with the cell when it is a child of dgv.
                r = dgv.GetCellDisplayRectangle(dgv.CurrentCell.ColumnIndex, dgv.CurrentCell.RowIndex, false);
                //此方法是根据列号，和行号来取的当前的单元格
            }
            else//如果选中ReadOnly的行或列，该控件不可见
            {
                ctrl.Visible = false;
                return;
            }
            //执行定位
            switch (ctrl.GetType().Name)
            {
                case "DateTimePicker":
                    ctrl.Size = r.Size;
                    ctrl.Left = r.Left;
                    ctrl.Top = r.Top;
                    ctrl.Focus();
                    break;
                case "ComboBox":
                    ctrl.Size = r.Size;
                    ctrl.Left = r.Left;
                    ctrl.Top = r.Top;
                    ctrl.Focus();
                    break;
                case "Button":
                    ctrl.Left = r.Right - ctrl.Width;
                    ctrl.Top = r.Top;
                    break;
            }
        }
        #endregion

        #region 方法二
        /// <summary>
        /// Without a ValueMember, SelectedValue returns the bound item itself, a DataRowView for a
        /// DataTable.
        /// </summary>
        public static void BindCbxDS(DataTable dt, ComboBox cbx, string strDisplay)
        {
            cbx.DataSource = dt;
            cbx.DisplayMember = strDisplay;
        }

        /// <summary>
        /// Fills Items with the text of one column, keeping each distinct value once in first-seen
        /// order. DBNull becomes empty text.
        /// </summary>
        public static void BindCbxItems(DataTable dt, ComboBox cbx, string strColNameInDT)
        {
            string strName = "";
            if (cbx.Items.Count > 0)
                cbx.Items.Clear();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                strName = dt.Rows[i][strColNameInDT].ToString();
                if (!cbx.Items.Contains(strName))
                    cbx.Items.Add(strName);
            }
        }

        #endregion
    }
}
