/*
 * Exercises the static SqlHelper against a live database: its connection string, its transactional
 * and non-transactional commands, its readers, scalar, DataSet and return-status helpers. Every
 * test starts from a freshly built goods table holding two rows, ids 1 and 2, priced 12.50 and
 * 1.20. The connection string lives in shared static state, so the constructor and Dispose both
 * reset it from configuration around each test.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Quadadex.Util.DBUtil;
using Xunit;

/// <summary>SqlHelper against the SQL Server stand-in, which test.sh starts.</summary>
public class SqlHelperTests : IDisposable
{
    /// <summary>
    /// Rereading the configuration first undoes any connection string a previous test set, so the
    /// table rebuild goes to the configured database.
    /// </summary>
    public SqlHelperTests()
    {
        SqlHelper.ReReadConfigStr();
        SqlHelper.ExecuteNonQueryNoTran(CommandType.Text,
            "DROP TABLE IF EXISTS goods; CREATE TABLE goods (id int PRIMARY KEY, name varchar(20), price numeric(10,2));" +
            "INSERT INTO goods VALUES (1, '钢笔', 12.50), (2, '铅笔', 1.20)");
    }

    /// <summary>
    /// Restores the configured connection string so that a test that changed it leaves nothing
    /// behind.
    /// </summary>
    public void Dispose()
    {
        SqlHelper.ReReadConfigStr();
    }

    static int Count()
    {
        // The scalar comes back as a boxed object, so it is converted rather than cast to int.
        return Convert.ToInt32(SqlHelper.ExecuteScalar("SELECT count(*) FROM goods", CommandType.Text));
    }

    [Fact]
    public void ConnectStringComesFromAppSettings()
    {
        // With no override, conStr is built from the test program's own appSettings.
        Assert.Equal("Data Source=127.0.0.1;initial catalog=quadadex;User ID=quadadex;Password=quadadex ", SqlHelper.GetConnectString());
        SqlHelper.SetConnectString("Data Source=elsewhere");
        Assert.Equal("Data Source=elsewhere", SqlHelper.conStr);
        SqlHelper.ReReadConfigStr();
        Assert.Equal(SqlHelper.GetConnectString(), SqlHelper.conStr);
        // A host program whose "Integrated Security" setting is "0" gets Windows authentication.
        string config = Path.GetTempFileName();
        File.WriteAllText(config, "<configuration><appSettings><add key='Integrated Security' value='0'/>" +
            "<add key='Data Source' value='db01'/><add key='initial catalog' value='erp'/></appSettings></configuration>");
        // A separate domain gets its own configuration file, so SqlHelper's static state there is
        // built from that file and not from this one.
        var domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        // The callback runs inside the new domain, and SetData carries its conStr back out for the
        // comparison.
        domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("conStr", SqlHelper.conStr));
        // The keys turn into Data Source, Initial Catalog and Integrated Security, and no User ID
        // or Password is added.
        Assert.Equal("Data Source=db01;Initial Catalog=erp;Integrated Security=True", domain.GetData("conStr"));
        AppDomain.Unload(domain);
        File.Delete(config);
    }

    [Fact]
    public void TestConnectionTellsWhetherTheLoginIsAccepted()
    {
        Assert.True(SqlHelper.TestConnection());
        // Only the password changes, so a false result means the login was refused rather than the
        // server being unreachable.
        SqlHelper.SetConnectString(SqlHelper.GetConnectString().Replace("Password=quadadex", "Password=wrong"));
        Assert.False(SqlHelper.TestConnection());
    }

    [Fact]
    public void ExecuteNonQueryRollsBackTheWholeBatchOnFailure()
    {
        // Both rows match the unconditioned UPDATE, so 2 rows are affected.
        Assert.Equal(2, SqlHelper.ExecuteNonQuery(CommandType.Text, "UPDATE goods SET price = price + @add", new SqlParameter("@add", 1m)));
        var e = Assert.Throws<SqlException>(() => SqlHelper.ExecuteNonQuery(CommandType.Text,
            "INSERT INTO goods VALUES (3, '橡皮', 0.5); INSERT INTO goods VALUES (1, '重复', 1)"));
        // The failure names the key constraint that the duplicate id 1 violated.
        Assert.Contains("goods_pkey", e.Errors[0].Message);
        // The id 3 insert ran before the failing statement, yet the count stays 2 because the
        // whole batch was rolled back.
        Assert.Equal(2, Count());
        // An empty command text affects nothing and returns 0.
        Assert.Equal(0, SqlHelper.ExecuteNonQuery(CommandType.Text, ""));
    }

    [Fact]
    public void ExecuteNonQueryNoTranKeepsEachStatementsWork()
    {
        // Only row 2 matches, leaving row 1 alone.
        Assert.Equal(1, SqlHelper.ExecuteNonQueryNoTran(CommandType.Text, "DELETE FROM goods WHERE id = @id", new SqlParameter("@id", 2)));
        Assert.Throws<SqlException>(() => SqlHelper.ExecuteNonQueryNoTran(CommandType.Text,
            "INSERT INTO goods VALUES (3, '橡皮', 0.5); INSERT INTO goods VALUES (1, '重复', 1)"));
        // Row 1 remains and the id 3 insert survives the later duplicate failure, so the count is
        // again 2.
        Assert.Equal(2, Count());
    }

    [Fact]
    public void ReadersCloseTheirConnection()
    {
        // With a pool of one connection, a reader that kept its connection would make the next open time out.
        SqlHelper.SetConnectString(SqlHelper.conStr + ";Max Pool Size=1;Connect Timeout=3");
        // A reader that fails, here on a date before SQL Server's datetime range, closes its connection too.
        Assert.Throws<SqlTypeException>(() => SqlHelper.GetReader(CommandType.Text, "SELECT @d", new SqlParameter("@d", DateTime.MinValue)));
        Assert.Throws<SqlTypeException>(() => SqlHelper.GetRader(CommandType.Text, "SELECT @d", new SqlParameter("@d", DateTime.MinValue)));
        // The second pass needs the only pooled connection again, so it would time out if the
        // first pass had left one open.
        for (int i = 0; i < 2; i++)
        {
            using (var reader = SqlHelper.GetReader(CommandType.Text, "SELECT name FROM goods WHERE id = @id", new SqlParameter("@id", 1)))
            {
                Assert.True(reader.Read());
                Assert.Equal("钢笔", reader.GetString(0));
            }
            using (var reader = SqlHelper.GetRader(CommandType.Text, "SELECT name, price FROM goods ORDER BY id"))
            {
                Assert.True(reader.Read() && reader.Read());
                // Ordered by id, the second row is id 2, whose price is 1.20.
                Assert.Equal(1.20m, reader.GetDecimal(1));
            }
        }
    }

    [Fact]
    public void ExecuteScalarGivesTheFirstColumnOfTheFirstRow()
    {
        // Only id 2 costs under 10, and the name is returned because it is the first selected
        // column.
        Assert.Equal("铅笔", SqlHelper.ExecuteScalar("SELECT name, id FROM goods WHERE price < @p ORDER BY id", CommandType.Text, new SqlParameter("@p", 10.0)));
    }

    [Fact]
    public void GetDataSetNamesItsTable()
    {
        var ds = SqlHelper.GetDataSet("SELECT * FROM goods ORDER BY id", "商品");
        // ItemArray follows column order: id, name, then price as a decimal.
        Assert.Equal(new object[] { 1, "钢笔", 12.50m }, ds.Tables["商品"].Rows[0].ItemArray);
        ds = SqlHelper.GetDataSet(CommandType.Text, "SELECT id FROM goods WHERE name = @name", "t", new SqlParameter("@name", "铅笔"));
        Assert.Equal(2, ds.Tables["t"].Rows[0]["id"]);
    }

    [Fact]
    public void GetReturnValueByProcGivesTheReturnStatus()
    {
        SqlHelper.ExecuteNonQueryNoTran(CommandType.Text,
            "CREATE OR REPLACE FUNCTION goods_above(minimum numeric) RETURNS int LANGUAGE sql AS $$ SELECT count(*)::int FROM goods WHERE price > minimum $$");
        // Only id 1 costs more than 5, so the return status is 1.
        Assert.Equal(1, SqlHelper.GetReturnValueByProc(CommandType.StoredProcedure, "goods_above", new SqlParameter("@minimum", 5m)));
    }
}
