// Stand-in for SQL Server, which these machines can't run. A TDS 7.4 listener on 127.0.0.1 that
// runs the T-SQL it receives on a local PostgreSQL database: one SQL Server database is one
// PostgreSQL schema, procedures and triggers are kept in a catalog table and run by a small
// interpreter (Session.cs). Only what this project's SQL needs; anything else fails with an error.
//
// Usage: SqlServerStandIn --port 1433 --pg "Host=/var/run/postgresql;Username=postgres;Database=postgres"
//                         --login sa --password <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    internal static class Program
    {
        public static string PgConnString, Login, Password;

        private static int Main(string[] args)
        {
            Dictionary<string, string> opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
            if (!opts.ContainsKey("pg") || !opts.ContainsKey("login") || !opts.ContainsKey("password"))
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn --port 1433 --pg <PostgreSQL connection string> --login <login> --password <password>");
                return 2;
            }
            PgConnString = opts["pg"];
            Login = opts["login"];
            Password = opts["password"];
            int port = opts.ContainsKey("port") ? int.Parse(opts["port"]) : 1433;

            using (NpgsqlConnection pg = new NpgsqlConnection(PgConnString))
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Compat.sql"))
            using (NpgsqlCommand cmd = new NpgsqlCommand(new StreamReader(s).ReadToEnd(), pg))
            {
                pg.Open();
                cmd.ExecuteNonQuery();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                Session session = null;
                try
                {
                    int packetSize = 4096;
                    while (true)
                    {
                        byte type;
                        byte[] msg = TdsPacket.Read(stream, out type);
                        if (msg == null) return;
                        TdsWriter w = new TdsWriter();
                        switch (type)
                        {
                            case TdsPacket.PreLogin:
                                TdsPacket.Write(stream, TdsPacket.Reply, TdsPacket.PreLoginResponse(), packetSize);
                                continue;
                            case TdsPacket.Login7:
                                Login7 login = new Login7(msg);
                                session = Session.Open(login, w);
                                TdsPacket.Write(stream, TdsPacket.Reply, w.ToArray(), packetSize);
                                if (session == null) return;
                                packetSize = login.PacketSize >= 512 && login.PacketSize <= 32767 ? login.PacketSize : 4096;
                                continue;
                            case TdsPacket.Attention:
                                w.DoneToken(TdsWriter.Done, TdsWriter.DoneAttention, 0);
                                break;
                            case TdsPacket.SqlBatch:
                                session.Batch(msg, w);
                                break;
                            case TdsPacket.Rpc:
                                session.Rpc(msg, w);
                                break;
                            case TdsPacket.TransactionManager:
                                session.TransactionRequest(msg, w);
                                break;
                            default:
                                w.Message(true, 50000, 16, "The stand-in does not support TDS message type 0x" + type.ToString("X2") + ".");
                                w.DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0);
                                break;
                        }
                        TdsPacket.Write(stream, TdsPacket.Reply, w.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
                finally
                {
                    if (session != null) session.Dispose();
                }
            }
        }
    }
}
