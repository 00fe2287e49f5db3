// Stand-in for System.Data.SqlClient: SQL Server can't be had here, so these classes, with only
// the members that src/ calls, hand every call on to MySqlConnector against MariaDB.
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;

        public SqlConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();
    }

    public class SqlCommand
    {
        internal readonly MySqlCommand Inner;

        public SqlCommand(string commandText, SqlConnection connection) { Inner = new MySqlCommand(commandText, connection.Inner); }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public MySqlParameterCollection Parameters => Inner.Parameters;

        public int ExecuteNonQuery() => Prepared().ExecuteNonQuery();

        // SQL Server runs a batch that is only a procedure's name as that procedure.
        internal MySqlCommand Prepared()
        {
            bool nameOnly = CommandType == CommandType.Text && Regex.IsMatch(Inner.CommandText, @"^\s*\w+\s*$");
            Inner.CommandType = nameOnly ? CommandType.StoredProcedure : CommandType;
            return Inner;
        }
    }

    public class SqlDataAdapter
    {
        public SqlDataAdapter() { }

        public SqlDataAdapter(SqlCommand selectCommand) { SelectCommand = selectCommand; }

        public SqlCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet) => new MySqlDataAdapter(SelectCommand.Prepared()).Fill(dataSet);
    }
}
