// Stand-in for SQL Server: listens on 127.0.0.1 and keeps each database in a SQLite file under
// the data folder. Usage: dotnet run --project stubs/SqlServer -- <port> <data folder>
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "sqldata");
Directory.CreateDirectory(dir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, data in {dir}");
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new TdsConnection(client, dir).Run()) { IsBackground = true }.Start();
}
