// Stand-in for the ZUG test harness, which this machine lacks: the process named ZUG that owns
// the context variables of a run and listens for log lines. Run as
//   ZUG [NAME=VALUE ...] -- COMMAND [ARGS ...]
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZUG
{
  internal class Program
  {
    private static int Main(string[] args)
    {
      int separator = Array.IndexOf(args, "--");
      Dictionary<string, string> variables = new Dictionary<string, string>();
      for (int i = 0; i < separator; i++)
      {
        int equals = args[i].IndexOf('=');
        variables[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
      }
      string port = variables.GetValueOrDefault("ZUG_PORTNO", "8245");
      variables["ZUG_PORTNO"] = port;
      string processId = Environment.ProcessId.ToString();

      string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZUG Logs");
      Directory.CreateDirectory(dbPath);
      string dbFile = Path.Combine(dbPath, "sqlite-" + processId + ".db3");
      File.Delete(dbFile);
      SQLiteConnection connection = new SQLiteConnection("Data Source=" + dbFile);
      connection.Open();
      SQLiteCommand create = connection.CreateCommand();
      create.CommandText = "CREATE TABLE ContextVariable ( [ProcessId] TEXT, [Name] TEXT, [Value] TEXT, PRIMARY KEY ([ProcessId],[Name]))";
      create.ExecuteNonQuery();
      foreach (KeyValuePair<string, string> variable in variables)
      {
        SQLiteCommand insert = connection.CreateCommand();
        insert.CommandText = "Insert Into ContextVariable (ProcessId, Name, Value) values (@processId, @name, @value)";
        insert.Parameters.AddWithValue("@processId", processId);
        insert.Parameters.AddWithValue("@name", variable.Key);
        insert.Parameters.AddWithValue("@value", variable.Value);
        insert.ExecuteNonQuery();
      }

      TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
      listener.Start();
      Process child = Process.Start(args[separator + 1], args[(separator + 2)..]);
      while (true)
      {
        // a connection the child made before it ended is pending by then
        bool ended = child.HasExited;
        if (listener.Pending())
        {
          using (TcpClient client = listener.AcceptTcpClient())
          using (StreamReader reader = new StreamReader(client.GetStream()))
          {
            string line;
            while ((line = reader.ReadLine()) != null)
              Console.WriteLine(line);
          }
        }
        else if (ended)
          break;
        else
          Thread.Sleep(10);
      }
      listener.Stop();

      SQLiteCommand select = connection.CreateCommand();
      select.CommandText = "Select Name, Value From ContextVariable Where ProcessId=@processId";
      select.Parameters.AddWithValue("@processId", processId);
      using (SQLiteDataReader rows = select.ExecuteReader())
      {
        while (rows.Read())
          Console.WriteLine(rows.GetString(0) + "=" + rows.GetString(1));
      }
      connection.Close();
      File.Delete(dbFile);
      return child.ExitCode;
    }
  }
}
