/*
 * xUnit tests for SetControl's WinForms helpers. Each test builds its own grid, panel, tree or
 * table, calls one helper and checks what that helper leaves behind. Grid builds a grid from
 * string rows, Column reads one column's values, and Answer closes the modal box that a helper
 * opens. The assembly attribute makes tests run one at a time, so Answer, which scans the
 * process-wide Application.OpenForms, meets only the box of its own test.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Quadadex.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetControlTests
{
    /// <summary>A grid whose columns are named and captioned by cols, one row a string array.</summary>
    static DataGridView Grid(string[] cols, params string[][] rows)
    {
        // The grid keeps its new-row placeholder at the end, so the helpers are exercised with
        // that row present, as on a live form.
        var dgv = new DataGridView { AllowUserToAddRows = true };
        foreach (var c in cols)
            dgv.Columns.Add(c, c);
        foreach (var r in rows)
            dgv.Rows.Add(r);
        return dgv;
    }

    static object[] Column(DataGridView dgv, string col)
    {
        // Leaves out the new-row placeholder, so a grid with two added rows gives two values, not
        // three.
        return dgv.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => r.Cells[col].Value).ToArray();
    }

    /// <summary>Runs show, answers the modal box that it opens with result and returns the box's caption.</summary>
    static string Answer(DialogResult result, Action show)
    {
        string caption = null;
        // A Windows Forms timer ticks on this thread's message loop, which the modal box keeps
        // pumping while show blocks. Every 50 ms it looks for a modal form, records its caption
        // and sets DialogResult, which closes it. If show opens no modal form, caption stays null.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f.Modal) { caption = f.Text; f.DialogResult = result; timer.Stop(); break; }
        };
        timer.Start();
        show();
        timer.Dispose();
        return caption;
    }

    [Fact]
    public void SetUnAutoSortMakesEveryColumnNotSortable()
    {
        var dgv = Grid(new[] { "a", "b" });
        SetControl.setUnAutoSort(dgv);
        Assert.All(dgv.Columns.Cast<DataGridViewColumn>(), c => Assert.Equal(DataGridViewColumnSortMode.NotSortable, c.SortMode));
    }

    [Fact]
    public void SetReadOnlyLeavesOnlyTheNamedHeadersEditable()
    {
        var dgv = Grid(new[] { "a", "b", "c" });
        dgv.Columns["b"].HeaderText = "数量";
        // 数量 matches column b only by its header text, while c is both name and header. So the
        // test shows that headers are what count, with a left as the one read-only column.
        SetControl.setReadOnly(dgv, "数量", "c");
        Assert.True(dgv.Columns["a"].ReadOnly);
        Assert.False(dgv.Columns["b"].ReadOnly);
        Assert.False(dgv.Columns["c"].ReadOnly);
        Assert.Equal(Color.LightCyan, dgv.Columns["b"].DefaultCellStyle.BackColor);
        Assert.NotEqual(Color.LightCyan, dgv.Columns["a"].DefaultCellStyle.BackColor);
    }

    [Fact]
    public void DeleteSpaceInDgvRemovesEmptyAndNullRows()
    {
        // Two empty rows side by side check that deleting one does not skip its neighbour, and the
        // final null value counts as empty too.
        var dgv = Grid(new[] { "a" }, new[] { "A" }, new[] { "" }, new[] { "" }, new[] { "B" }, new string[] { null });
        SetControl.deleteSpaceInDgv(dgv, "a");
        Assert.Equal(new object[] { "A", "B" }, Column(dgv, "a"));
    }

    [Fact]
    public void SelectAndUnSelectChecksAndInvertsColumnZero()
    {
        var dgv = new DataGridView { AllowUserToAddRows = false };
        dgv.Columns.Add(new DataGridViewCheckBoxColumn { Name = "chk" });
        dgv.Rows.Add(2);
        SetControl.SelectAndUnSelect(new Button { Name = "btnChoose" }, dgv);
        Assert.Equal(new object[] { true, true }, Column(dgv, "chk"));
        dgv[0, 1].Value = false;
        // The menu item names act like the buttons. Inverting (true, false) gives (false, true),
        // and the next invert followed by a select restores (true, true).
        SetControl.SelectAndUnSelect(new ToolStripMenuItem { Name = "tsmiUnSelect" }, dgv);
        Assert.Equal(new object[] { false, true }, Column(dgv, "chk"));
        SetControl.SelectAndUnSelect(new Button { Name = "btnUnchoose" }, dgv);
        SetControl.SelectAndUnSelect(new ToolStripMenuItem { Name = "tsmiSelect" }, dgv);
        Assert.Equal(new object[] { true, true }, Column(dgv, "chk"));
        // Thousands of rows don't exhaust the stack, here a 256 KB one.
        dgv.Rows.Add(3000);
        // The thread's stack size is set to 256 KB. Row index 3001 is the last of the 2 + 3000
        // rows, so the check reaches the end of the grid.
        var thread = new System.Threading.Thread(() => SetControl.SelectAndUnSelect(new Button { Name = "btnChoose" }, dgv), 256 * 1024);
        thread.Start();
        thread.Join();
        Assert.Equal(true, dgv[0, 3001].Value);
        // A failure is not thrown but shown in ShowNotice's error box.
        Assert.Equal("错误", Answer(DialogResult.OK, () => SetControl.SelectAndUnSelect(new Button { Name = "btnChoose" }, null)));
    }

    [Fact]
    public void ClearTextClearsDirectEnabledTextBoxes()
    {
        var panel = new Panel();
        var enabled = new TextBox { Text = "a" };
        var disabled = new TextBox { Text = "b", Enabled = false };
        var inner = new GroupBox();
        var nested = new TextBox { Text = "c" };
        inner.Controls.Add(nested);
        panel.Controls.AddRange(new Control[] { enabled, disabled, inner });
        // Only the enabled TextBox held directly in the collection is cleared. The disabled one
        // and the one inside the GroupBox keep their text, so there is no recursion.
        SetControl.ClearText(panel.Controls);
        Assert.Equal(new[] { "", "b", "c" }, new[] { enabled.Text, disabled.Text, nested.Text });
    }

    [Fact]
    public void ClearControlClearsVisibleBoxesAndResetsPickers()
    {
        var panel = new Panel();
        var text = new TextBox { Text = "a" };
        var hidden = new TextBox { Text = "b", Visible = false };
        var masked = new MaskedTextBox { Text = "123" };
        var combo = new ComboBox { Text = "c" };
        var picker = new DateTimePicker { Value = new DateTime(2000, 1, 1) };
        panel.Controls.AddRange(new Control[] { text, hidden, masked, combo, picker });
        // The hidden TextBox keeps b, while the visible text, masked and combo boxes are emptied.
        // The picker set to 2000-01-01 moves to today's date.
        SetControl.ClearControl(panel.Controls);
        Assert.Equal(new[] { "", "b", "", "" }, new[] { text.Text, hidden.Text, masked.Text, combo.Text });
        Assert.Equal(DateTime.Today, picker.Value.Date);
    }

    [Fact]
    public void FindControlSearchesNestedPanelsAndGroupBoxes()
    {
        var form = new Form();
        var panel = new Panel();
        var group = new GroupBox();
        var target = new TextBox { Name = "txtName" };
        group.Controls.Add(target);
        panel.Controls.Add(group);
        form.Controls.AddRange(new Control[] { new Label { Name = "lbl" }, panel });
        // The target sits two levels down, inside a GroupBox inside a Panel, behind a Label. A
        // name that no control has gives null rather than an exception.
        Assert.Same(target, SetControl.FindControl(form.Controls, "txtName"));
        Assert.Null(SetControl.FindControl(form.Controls, "txtNone"));
    }

    [Fact]
    public void SetControlReadOnlyDisablesChildren()
    {
        var panel = new Panel();
        var text = new TextBox { ForeColor = Color.Red };
        panel.Controls.AddRange(new Control[] { text, new Button() });
        // Every child, the Button included, ends up disabled, and the TextBox's red text turns
        // black.
        SetControl.SetControlReadOnly(panel.Controls);
        Assert.All(panel.Controls.Cast<Control>(), c => Assert.False(c.Enabled));
        Assert.Equal(Color.Black, text.ForeColor);
    }

    [Fact]
    public void SetDgvColumnsSetsHeaderAndWidth()
    {
        var dgv = Grid(new[] { "a", "b" });
        SetControl.SetDgvColumns(dgv, "b", "名称", 120);
        Assert.Equal("名称", dgv.Columns["b"].HeaderText);
        Assert.Equal(120, dgv.Columns["b"].Width);
    }

    [Fact]
    public void CallFindNodeSearchesDepthFirst()
    {
        var tree = new TreeView();
        var deep = new TreeNode { Name = "x" };
        tree.Nodes.Add(new TreeNode("r1", new[] { new TreeNode("c", new[] { deep }) }));
        tree.Nodes.Add(new TreeNode { Name = "x" });
        // Both nodes are named x. The one two levels under the first root wins over the second
        // root, which shows that a root's whole subtree is searched before the next root.
        Assert.Same(deep, SetControl.CallFindNode("x", tree));
        Assert.Null(SetControl.CallFindNode("y", tree));
    }

    [Fact]
    public void LimitInputLetsOnlyDigitsBackspaceAndPointThrough()
    {
        // Backspace and the point pass as well as the digits. The second set holds / and :, the
        // characters on either side of 0 to 9, together with the minus sign. Handled set to true
        // means the key is dropped.
        foreach (char c in "09\b.")
        {
            var e = new KeyPressEventArgs(c);
            SetControl.limitInput(e);
            Assert.False(e.Handled);
        }
        foreach (char c in "a-/:")
        {
            var e = new KeyPressEventArgs(c);
            SetControl.limitInput(e);
            Assert.True(e.Handled);
        }
    }

    [Fact]
    public void BindCbxDSBindsTableWithDisplayAndValueMembers()
    {
        var dt = new DataTable();
        dt.Columns.Add("id", typeof(int));
        dt.Columns.Add("name");
        dt.Rows.Add(1, "甲");
        dt.Rows.Add(2, "乙");
        var form = new Form();
        var cbx = new ComboBox();
        var plain = new ComboBox();
        // Both boxes are put on a form so that they get a BindingContext, which a bound ComboBox
        // needs to fill its items from the table.
        form.Controls.AddRange(new Control[] { cbx, plain });
        SetControl.BindCbxDS(dt, cbx, "name", "id");
        SetControl.BindCbxDS(dt, plain, "name");
        cbx.SelectedIndex = 1;
        // Selecting index 1 yields the int 2 from the id column as SelectedValue and 乙 as the
        // shown text. Called without a value member, the helper still sets DataSource and
        // DisplayMember.
        Assert.Equal(2, cbx.SelectedValue);
        Assert.Equal("乙", cbx.Text);
        Assert.Same(dt, plain.DataSource);
        Assert.Equal("name", plain.DisplayMember);
    }

    [Fact]
    public void SetDgvCellTextCenterCentresHeadersAndCells()
    {
        var dgv = Grid(new[] { "a", "b" });
        SetControl.SetDgvCellTextCenter(dgv);
        Assert.All(dgv.Columns.Cast<DataGridViewColumn>(), c =>
        {
            Assert.Equal(DataGridViewContentAlignment.MiddleCenter, c.HeaderCell.Style.Alignment);
            Assert.Equal(DataGridViewContentAlignment.MiddleCenter, c.DefaultCellStyle.Alignment);
        });
    }

    [Fact]
    public void CopyDataRowArray2DtCopiesByPositionAndAcceptsChanges()
    {
        var source = new DataTable();
        source.Columns.Add("x", typeof(int));
        source.Columns.Add("y");
        source.Columns.Add("extra");
        source.Rows.Add(1, "a", "-");
        source.Rows.Add(2, "b", "-");
        var target = new DataTable();
        target.Columns.Add("id", typeof(int));
        target.Columns.Add("name");
        target.Rows.Add(0, "pending");
        // The filter keeps only the row with x = 2. Values are copied by position, id from x and
        // name from y, so the extra column is dropped. The copy is appended after the existing
        // pending row.
        SetControl.CopyDataRowArray2Dt(source.Select("x > 1"), target);
        Assert.Equal(new object[] { 2, "b" }, target.Rows[1].ItemArray);
        Assert.Equal(2, target.Rows.Count);
        // Both the appended row and the pending row added earlier are Unchanged, so changes are
        // accepted for the whole target table.
        Assert.All(target.Rows.Cast<DataRow>(), r => Assert.Equal(DataRowState.Unchanged, r.RowState));
    }

    [Fact]
    public void SetDGVCurrentCellMovesOnlyWhenThereAreDataRows()
    {
        var empty = Grid(new[] { "a", "b" });
        // A grid holding only the new-row placeholder leaves CurrentCell null. With two rows,
        // column b and row 1 give the cell at (1, 1).
        SetControl.setDGVCurrentCell(empty, "b", 0);
        Assert.Null(empty.CurrentCell);
        var dgv = Grid(new[] { "a", "b" }, new[] { "1", "2" }, new[] { "3", "4" });
        SetControl.setDGVCurrentCell(dgv, "b", 1);
        Assert.Equal(new[] { 1, 1 }, new[] { dgv.CurrentCell.ColumnIndex, dgv.CurrentCell.RowIndex });
    }

    [Fact]
    public void SetDateTimePickerGivesFirstAndLastDayOfThisMonth()
    {
        DateTime start, end;
        SetControl.setDateTimePicker(out start, out end);
        DateTime now = DateTime.Now;
        Assert.Equal(new DateTime(now.Year, now.Month, 1), start.Date);
        // Adding a day to end lands on the 1st of the next month, so end is the month's last day
        // whatever the month's length. Both dates keep the same time of day.
        Assert.Equal(new DateTime(now.Year, now.Month, 1).AddMonths(1), end.AddDays(1).Date);
        Assert.Equal(start.TimeOfDay, end.TimeOfDay);
    }

    [Fact]
    public void IsRepeatInDGVNamesTheDuplicateRows()
    {
        var dgv = Grid(new[] { "a", "b" }, new[] { "1", "x" }, new[] { "", "y" }, new[] { "", "z" }, new[] { "1", "y" }, new[] { "1", "x" });
        // Rows in the message are counted from 1. For column a alone, rows 1, 4 and 5 all hold 1,
        // and the expected text pairs row 1 with row 5. The blank a in rows 2 and 3 is never
        // reported.
        Assert.Equal("第1行的[a]与第5行的数据相重复，请检查数据重新确认保存!", SetControl.IsRepeatInDGV(dgv, "a"));
        Assert.Equal("第1行的[a]、[b]与第5行的数据相重复，请检查数据重新确认保存!", SetControl.IsRepeatInDGV(dgv, "a", "b"));
        // After the a, b check, the current cell is column b in row index 4, the fifth row.
        Assert.Equal(new[] { 1, 4 }, new[] { dgv.CurrentCell.ColumnIndex, dgv.CurrentCell.RowIndex });
        dgv.Rows.RemoveAt(4);
        Assert.Equal("", SetControl.IsRepeatInDGV(dgv, "a", "b"));
        // Once row 5 is removed, no two rows match on both columns, and two blank rows count as no
        // duplicate either. Both cases give the empty string.
        Assert.Equal("", SetControl.IsRepeatInDGV(Grid(new[] { "a" }, new[] { "" }, new[] { "" }), "a"));
    }

    [Fact]
    public void Ask4MultiDelInDgvDeletesSelectedRowsAfterYes()
    {
        var dgv = Grid(new[] { "a" }, new[] { "1" }, new[] { "2" }, new[] { "3" });
        dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgv.ClearSelection();
        var label = new ToolStripLabel();
        // With an empty edit state, only the label changes. In edit state with no rows selected, a
        // second notice appears and still nothing is deleted.
        SetControl.Ask4MultiDelInDgv(dgv, "a", "", label);
        Assert.Equal("在非编辑状态下不能删除数据!", label.Text);
        SetControl.Ask4MultiDelInDgv(dgv, "a", "edit", label);
        Assert.Equal("请正确定选择要删除的记录!", label.Text);
        dgv.Rows[0].Selected = true;
        dgv.Rows[2].Selected = true;
        // With rows 0 and 2 selected, a Yes in the box captioned 请确认 deletes both, leaving 2 as
        // the only value.
        Assert.Equal("请确认", Answer(DialogResult.Yes, () => SetControl.Ask4MultiDelInDgv(dgv, "a", "edit", label)));
        Assert.Equal(new object[] { "2" }, Column(dgv, "a"));
    }

    [Fact]
    public void IsCanOpenCancelsWhenNotEditing()
    {
        var label = new ToolStripLabel();
        var e = new CancelEventArgs();
        // The same CancelEventArgs is reused. A non-empty state returns true and leaves Cancel
        // false, while an empty one returns false, sets Cancel and writes the notice to the label.
        Assert.True(SetControl.IsCanOpen("edit", label, e));
        Assert.False(e.Cancel);
        Assert.False(SetControl.IsCanOpen("", label, e));
        Assert.True(e.Cancel);
        Assert.Equal("只能在编辑状态下可删除明细", label.Text);
    }

    [Fact]
    public void AddControl2DgvPlacesEditorOverTheCurrentCell()
    {
        var form = new Form { Size = new Size(400, 300) };
        var dgv = Grid(new[] { "a", "b" }, new[] { "1", "2" });
        dgv.Dock = DockStyle.Fill;
        var picker = new DateTimePicker();
        var button = new Button { Width = 20 };
        dgv.Controls.AddRange(new Control[] { picker, button });
        form.Controls.Add(dgv);
        // The form is shown so that GetCellDisplayRectangle gives the cell's real position; for a
        // cell that is not displayed it gives an empty rectangle.
        form.Show();
        dgv.CurrentCell = dgv["b", 0];
        var r = dgv.GetCellDisplayRectangle(1, 0, false);
        SetControl.AddControl2Dgv(picker, dgv, "b", "b");
        // A picker keeps the height of its font; it takes the cell's place and width.
        Assert.Equal(new[] { r.Left, r.Top, r.Width }, new[] { picker.Left, picker.Top, picker.Width });
        SetControl.AddControl2Dgv(button, dgv, "b", "b");
        // The button keeps its own width of 20 and is aligned to the cell's right edge at the
        // cell's top.
        Assert.Equal(new Point(r.Right - 20, r.Top), button.Location);
        // With a as the first column name while the current cell stays in column b, the helper
        // hides the editor instead of moving it.
        SetControl.AddControl2Dgv(picker, dgv, "a", "b");
        Assert.False(picker.Visible);
        form.Close();
    }

    [Fact]
    public void BindCbxItemsReplacesItemsWithDistinctValues()
    {
        var dt = new DataTable();
        dt.Columns.Add("name");
        dt.Rows.Add("甲");
        dt.Rows.Add(DBNull.Value);
        dt.Rows.Add("甲");
        dt.Rows.Add("乙");
        var cbx = new ComboBox();
        cbx.Items.Add("old");
        SetControl.BindCbxItems(dt, cbx, "name");
        // The old item is replaced. The duplicate 甲 appears once and DBNull becomes an empty
        // string, and values keep the order in which they first appear.
        Assert.Equal(new object[] { "甲", "", "乙" }, cbx.Items.Cast<object>().ToArray());
    }
}
