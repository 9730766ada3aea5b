using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using WelveMex.ClickerAce.Plugin;
using WelveMex.DataBaseSelectPlugin.Constants;
using WelveMex.Tests.Support;
using Xunit;
using AccessRecord = WelveMex.DataBaseAccessPlugin.PluginRecord;
using DefinitionRecord = WelveMex.DataBaseDefinitionPlugin.PluginRecord;
using SelectRecord = WelveMex.DataBaseSelectPlugin.PluginRecord;

namespace WelveMex.Tests.DataBase
{
    /// <summary>
    /// The ODBC connection group, the query step and the data-output step against a real server, through the
    /// ODBC data source that .ci/database.sh registers (PostgreSQL on 127.0.0.1, psqlODBC, unixODBC).
    /// The steps are licence-only, so their own actions are called as a play calls them.
    /// </summary>
    public class DataBaseStepsTests : IDisposable
    {
        /// <summary>
        /// Environment variables override these defaults for a different server.
        /// </summary>
        private static readonly string DataSourceName = Environment.GetEnvironmentVariable("WELVEMEX_TEST_DSN") ?? "WelveMexTest";
        private static readonly string UserName = Environment.GetEnvironmentVariable("WELVEMEX_TEST_DB_USER") ?? "welvemex";
        private static readonly string Password = Environment.GetEnvironmentVariable("WELVEMEX_TEST_DB_PASSWORD") ?? "welvemex";

        /// <summary>
        /// The name of the variable that holds the open connection; the steps' DbDefinision refers
        /// to it.
        /// </summary>
        private const string Connection = "DB接続";

        private static readonly IGroupPlugin Group = new DataBaseDefinitionPlugin.Plugin();
        private static readonly IPlugin Access = new DataBaseAccessPlugin.Plugin();
        private static readonly IPlugin Select = new DataBaseSelectPlugin.Plugin();

        private readonly string _directory = Directory.CreateTempSubdirectory("dbsteps").FullName;
        private readonly DefinitionRecord _definition;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        static DataBaseStepsTests()
        {
            // .NET Framework has the Windows code pages built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Opens the group's connection and puts two rows in a table of its own (temporary, so it lives with the connection).
        /// </summary>
        public DataBaseStepsTests()
        {
            _definition = new DefinitionRecord
            {
                VariableName = new VariableParameter(Connection, typeof(DbConnection)),
                DataSourceName = DataSourceName,
                UserName = UserName,
                Password = Password,
            };
            Group.PrepareAction(new StepParameter(_definition, _variables));

            _variables["id"] = 2;
            _variables["name"] = "りんご";
            // A temporary table is dropped when the connection closes, so each test starts from
            // the same two rows.
            Query("CREATE TEMP TABLE items (id integer, name varchar(20), price integer)");
            // %id% and %name% are expanded into the SQL text before it is sent, which gives row
            // (2, 'りんご', 120).
            Query("INSERT INTO items VALUES (1, 'banana', NULL), (%id%, '%name%', 120)");
        }

        public void Dispose()
        {
            Group.CleanupAction(new StepParameter(_definition, _variables));
            Directory.Delete(_directory, true);
        }

        private void Query(string sql)
            => Assert.True(Access.Action(new StepParameter(new AccessRecord { DbDefinision = Connection, SqlText = sql, SqlTimeout = 5 }, _variables)));

        private string Output(OutputFormats format, string fileName, bool isWriteHeader = true, int? codePage = null, string newLine = null, string sql = null)
        {
            // OutputFilePath holds "%dir%", which expands from this variable.
            _variables["dir"] = _directory;
            var record = new SelectRecord
            {
                DbDefinision = Connection,
                SqlText = sql ?? "SELECT id, name, price FROM items ORDER BY id",
                TimeoutUnlimited = true,
                OutputFilePath = Path.Combine("%dir%", fileName),
                OutputFormat = format,
                IsWriteHeader = isWriteHeader,
                FileEncodingCodePage = codePage,
                NewLineCode = newLine,
            };
            Assert.True(Select.Action(new StepParameter(record, _variables)));
            return Path.Combine(_directory, fileName);
        }

        [Fact]
        public void TheGroupKeepsAnOpenConnectionInItsVariableUntilItsStepsEnd()
        {
            var connection = Assert.IsAssignableFrom<DbConnection>(_variables[Connection]);
            Assert.Equal(ConnectionState.Open, connection.State);
            using (var command = connection.CreateCommand())
            {
                // ODBC takes positional "?" placeholders, not named ones.
                command.CommandText = "SELECT name FROM items WHERE id = ?";
                var id = command.CreateParameter();
                id.Value = 2;
                command.Parameters.Add(id);
                Assert.Equal("りんご", command.ExecuteScalar());
            }

            // Dispose runs the cleanup again on the already closed connection.
            Group.CleanupAction(new StepParameter(_definition, _variables));

            Assert.Equal(ConnectionState.Closed, connection.State);
            var e = Assert.Throws<ArgumentException>(() => Query("SELECT 1"));
            // The message is compared exactly, so changing its text breaks this test.
            Assert.Equal("データベース接続が開かれていません。", e.Message);
        }

        [Theory]
        [InlineData(65001, "\r\n", true, "id,name,price\r\n1,banana,\r\n2,りんご,120\r\n")]
        [InlineData(932, "\n", false, "1,banana,\n2,りんご,120\n")]
        [InlineData(1200, null, true, "id,name,price\r\n1,banana,\r\n2,りんご,120\r\n")]
        public void TheDataOutputStepWritesTheRowsToACsvFile(int codePage, string newLine, bool isWriteHeader, string expected)
        {
            var path = Output(OutputFormats.Csv, "items.csv", isWriteHeader, codePage, newLine);

            var encoding = Encoding.GetEncoding(codePage);
            var preamble = encoding.GetPreamble();
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(preamble, bytes.Take(preamble.Length));
            Assert.Equal(expected, encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length));
        }

        [Fact]
        public void TheDataOutputStepQuotesCsvFieldsWithACommaAQuoteOrALineBreak()
        {
            // The value holds a comma, quotes and a CR LF pair, the three cases that need quoting.
            Query("INSERT INTO items VALUES (3, 'pen, \"red\"' || chr(13) || chr(10) || 'ink', 80)");

            var path = Output(OutputFormats.Csv, "quoted.csv", codePage: 65001, sql: "SELECT id AS \"no, id\", name, price FROM items WHERE id = 3");

            // Such fields are wrapped in quotes with inner quotes doubled, and so is the header.
            // ReadAllText drops the UTF-8 byte order mark.
            Assert.Equal("\"no, id\",name,price\r\n3,\"pen, \"\"red\"\"\r\nink\",80\r\n", File.ReadAllText(path));
        }

        [Fact]
        public void TheDataOutputStepWritesTheRowsToAnExcelFile()
        {
            var path = Output(OutputFormats.Excel, "items.xlsx");

            using (var book = new XLWorkbook(path))
            {
                var sheet = book.Worksheet("Sheet1");
                var cells = sheet.RangeUsed().Rows().Select(r => r.Cells(1, 3).Select(c => c.Value.ToString()).ToArray()).ToArray();
                Assert.Equal(new[] { new[] { "id", "name", "price" }, new[] { "1", "banana", "" }, new[] { "2", "りんご", "120" } }, cells);
                // The price is written as a number, not as text.
                Assert.Equal(120, sheet.Cell(3, 3).GetValue<int>());
            }
        }

        [Fact]
        public void WithoutAConnectionInItsVariableAStepFailsWithItsMessage()
        {
            var expected = "変数名[テキスト]でデータベース接続定義がされていません。";
            // The variable exists but holds text, not a connection, which still gives the same
            // message as a missing one.
            _variables["テキスト"] = "abc";

            var access = new AccessRecord { DbDefinision = "テキスト", SqlText = "SELECT 1" };
            Assert.Equal(expected, Assert.Throws<ArgumentException>(() => Access.Action(new StepParameter(access, _variables))).Message);

            var select = new SelectRecord { DbDefinision = "テキスト", SqlText = "SELECT 1", OutputFilePath = Path.Combine(_directory, "x.csv"), OutputFormat = OutputFormats.Csv };
            Assert.Equal(expected, Assert.Throws<ArgumentException>(() => Select.Action(new StepParameter(select, _variables))).Message);
        }

        [Fact]
        public void AFailingSqlFailsTheStepWithTheServersMessage()
        {
            var e = Assert.ThrowsAny<DbException>(() => Query("INSERT INTO missing_table VALUES (1)"));
            Assert.Contains("missing_table", e.Message);

            var select = new SelectRecord { DbDefinision = Connection, SqlText = "SELECT * FROM missing_table", OutputFilePath = Path.Combine(_directory, "x.csv"), OutputFormat = OutputFormats.Csv };
            // Unlike the access step, the output step throws the server's error wrapped in an
            // AggregateException.
            var wrapped = Assert.Throws<AggregateException>(() => Select.Action(new StepParameter(select, _variables)));
            Assert.Contains("missing_table", Assert.IsAssignableFrom<DbException>(wrapped.InnerException).Message);
        }
    }
}
