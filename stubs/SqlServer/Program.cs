// Stand-in for the SQL Server server, for this machine only. It listens on 127.0.0.1:1433, speaks
// the TDS protocol as far as System.Data.SqlClient uses it, and hands every statement to PostgreSQL,
// which does the real work. On start it reads db/schema.sql into a fresh PostgreSQL database: the
// tables are created there and each CREATE PROCEDURE is kept and run statement by statement.
// Usage: SqlServer <schema.sql> <PostgreSQL connection string of the maintenance database>
using System.Net;
using System.Net.Sockets;
using Npgsql;
using SqlServerStandIn;

var schemaPath = args.Length > 0 ? args[0] : "db/schema.sql";
var adminConnection = args.Length > 1
    ? args[1]
    : "Host=127.0.0.1;Port=5432;Username=belvoro;Password=belvoro;Database=postgres";
const string DatabaseName = "belvoro";

await using (var admin = new NpgsqlConnection(adminConnection))
{
    await admin.OpenAsync();
    foreach (var sql in new[] { $"DROP DATABASE IF EXISTS {DatabaseName} WITH (FORCE)", $"CREATE DATABASE {DatabaseName}" })
    {
        await using var command = new NpgsqlCommand(sql, admin);
        await command.ExecuteNonQueryAsync();
    }
}

var connectionString = new NpgsqlConnectionStringBuilder(adminConnection) { Database = DatabaseName }.ConnectionString;
var catalog = await Catalog.LoadAsync(File.ReadAllText(schemaPath), connectionString);

var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        try
        {
            using (client)
            {
                await new TdsSession(client.GetStream(), catalog, connectionString).RunAsync();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Connection ended: " + ex.Message);
        }
    });
}
