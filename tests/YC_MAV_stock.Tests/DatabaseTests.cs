/*
 * Runs the data-access classes against a Python SQL Server stub. The fixture starts one stub per
 * test class, sets the two static connection strings in baseCls, and seeds the system tables plus
 * MaterialAppVouchs. Each test then calls UFSystemDao or UFDataDao directly and checks rows,
 * messages, return values or whether objects exist. Tests that point a connection string at the
 * database "Empty" restore the saved value in a finally block, because the strings are static and
 * shared by every test.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using YC_MAV_stock.controller;

namespace YC_MAV_stock.Tests
{
    /// <summary>
    /// Starts stubs/sqlserver.py on a free port with a fresh data folder, fills the connection
    /// strings as a caller does and makes the system tables.
    /// </summary>
    public class SqlServerFixture : IDisposable
    {
        private readonly Process server;

        public readonly string Address;

        public SqlServerFixture()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the stub can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sqlserver.py");
            string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port {port} --data \"{data}\"") { UseShellExecute = false });
            // Polls until the stub accepts a connection, sleeping 100 ms between tries. Once i
            // reaches 100 the filter no longer catches the SocketException, so after about ten
            // seconds the fixture fails instead of looping forever.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
            // SqlClient reads "host,port" as a server with an explicit TCP port.
            Address = "127.0.0.1," + port;
            baseCls.Sys_Connstring = string.Format(baseCls.mod_Connstring, Address, "sa", "secret", "UFSystem");
            baseCls.Connstring = string.Format(baseCls.mod_Connstring, Address, "sa", "secret", "UFDATA_001_2024");
            // The UA_AccountDatabase rows are inserted out of order (002, 001, 003), and account
            // 003 is given iYear 2024 while its database begins in 2025; the ordering and name
            // tests below rely on both.
            Execute(baseCls.Sys_Connstring,
                "create table UA_AccountDatabase(cAcc_Id nvarchar(3), iBeginYear int, cDatabase nvarchar(30));" +
                "insert into UA_AccountDatabase values ('002', 2024, 'UFDATA_002_2024'), ('001', 2024, 'UFDATA_001_2024'), ('003', 2025, 'UFDATA_003_2025');" +
                "create table UA_Account(cAcc_Id nvarchar(3), iYear int, cAcc_Name nvarchar(60));" +
                "insert into UA_Account values ('001', 2024, N'总公司'), ('002', 2024, N'分公司'), ('003', 2024, N'旧账套');" +
                "create table ua_subsys_base(cSub_Id nvarchar(2), cSub_Name nvarchar(60), localeid nvarchar(10));" +
                "insert into ua_subsys_base values ('SA', N'销售管理', 'zh-cn'), ('GL', N'总账', 'zh-cn'), ('AR', N'应收款管理', 'zh-cn'), ('AR', 'Receivables', 'en-US');");
            // MaterialAppVouchs is created only in UFDATA_001_2024, so Table_isHave and the
            // trigger create succeed here but not in the database named Empty.
            Execute(baseCls.Connstring, "create table MaterialAppVouchs(AutoID int, irowno int, cInvCode nvarchar(60), cWhCode nvarchar(10), iQuantity decimal(30,10), cBCloser nvarchar(20));");
        }

        private static void Execute(string connstring, string sql)
        {
            using (SqlConnection conn = new SqlConnection(connstring))
            {
                conn.Open();
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    public class DatabaseTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture fixture;

        public DatabaseTests(SqlServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetUFDataNameListsAccountSetsInOrder()
        {
            DataTable table = UFSystemDao.GetUFDataName(out string msg);
            Assert.Equal("", msg);
            // Rows come back sorted by account id, although they were inserted as 002, 001, 003.
            Assert.Equal(new object[] { "001", "002", "003" }, new[] { table.Rows[0][0], table.Rows[1][0], table.Rows[2][0] });
            Assert.Equal("总公司", table.Rows[0]["cAcc_Name"]);
            Assert.Equal("UFDATA_002_2024", table.Rows[1]["cDatabase"]);
            // Account 003 has no UA_Account row for its begin year 2025; its row is still
            // returned, with the name expected as DBNull.
            Assert.Equal(DBNull.Value, table.Rows[2]["cAcc_Name"]);
        }

        [Fact]
        public void GetUFDataNameReportsAMissingTableInMsg()
        {
            string saved = baseCls.Sys_Connstring;
            baseCls.Sys_Connstring = string.Format(baseCls.mod_Connstring, fixture.Address, "sa", "secret", "Empty");
            try
            {
                DataTable table = UFSystemDao.GetUFDataName(out string msg);
                // On failure the method puts the error text after this prefix into msg and returns
                // an empty table instead of throwing.
                Assert.StartsWith("获取账套，错误：", msg);
                Assert.Equal(0, table.Rows.Count);
            }
            finally
            {
                baseCls.Sys_Connstring = saved;
            }
        }

        [Fact]
        public void GetUAsubsysbaseListsChineseModulesInOrder()
        {
            DataTable table = UFSystemDao.GetUAsubsysbase();
            // Only two rows are expected: the en-US duplicate of AR and the GL row are not listed,
            // and AR comes before SA.
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("AR", table.Rows[0]["cSub_Id"]);
            Assert.Equal("应收款管理", table.Rows[0]["cSub_Name"]);
            Assert.Equal("SA", table.Rows[1]["cSub_Id"]);
        }

        [Fact]
        public void TableIsHaveFindsOnlyExistingTables()
        {
            Assert.True(UFDataDao.Table_isHave("MaterialAppVouchs"));
            Assert.False(UFDataDao.Table_isHave("NoSuchTable"));
        }

        [Fact]
        public void CurrentStockFunctionIsCreatedRecreatedAndDropped()
        {
            UFDataDao.Create_UJ_CurrentStockSelect_fun();
            Assert.True(UFDataDao.Function_isHave("UJ_CurrentStockSelect_fun"));
            Assert.Equal(100, UFDataDao.back_value);
            // Creating a second time while the function already exists still reports 100.
            UFDataDao.Create_UJ_CurrentStockSelect_fun();
            Assert.Equal(100, UFDataDao.back_value);
            Assert.True(UFDataDao.Function_isHave("UJ_CurrentStockSelect_fun"));
            UFDataDao.Drop_UJ_CurrentStockSelect_fun();
            Assert.False(UFDataDao.Function_isHave("UJ_CurrentStockSelect_fun"));
        }

        [Fact]
        public void StockTriggerIsCreatedAndDropped()
        {
            // -1 is what ExecuteNonQuery returns for a statement that changes no rows, such as
            // CREATE TRIGGER.
            Assert.Equal(-1, UFDataDao.Create_YC_ST_MAV_stock());
            Assert.True(UFDataDao.Trigger_isHave("YC_ST_MAV_stock"));
            // Function_isHave finds no function of this name, so the two existence checks tell a
            // trigger apart from a function.
            Assert.False(UFDataDao.Function_isHave("YC_ST_MAV_stock"));
            UFDataDao.Drop_YC_ST_MAV_stock();
            Assert.False(UFDataDao.Trigger_isHave("YC_ST_MAV_stock"));
            // A database without MaterialAppVouchs refuses the trigger; the create then returns 0.
            string saved = baseCls.Connstring;
            baseCls.Connstring = string.Format(baseCls.mod_Connstring, fixture.Address, "sa", "secret", "Empty");
            try
            {
                Assert.Equal(0, UFDataDao.Create_YC_ST_MAV_stock());
            }
            finally
            {
                baseCls.Connstring = saved;
            }
        }
    }
}
