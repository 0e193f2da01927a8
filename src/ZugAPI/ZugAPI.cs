/*
 * Implements a COM-visible store of named string context variables, kept in a SQLite file under
 * the user's application-data folder, and a logger that writes lines to a local TCP listener. The
 * constructor walks up the process tree until it finds a process named ZUG. It remembers that
 * ancestor's id and the id of the process just below it. It then creates a database file named
 * after the ancestor's id and the table inside it. Every read, insert, update and delete opens its
 * own connection and filters rows by that ancestor's id, so every process running under one
 * harness sees the same variables. The ids and the file name live in static fields, so the
 * constructor must run before any other member relies on them.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace ZugAPI
{
  [Guid("4E27280A-797B-432B-856A-00504BD79E36")]
  [ProgId("Bramevan.ZugAPI")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComSourceInterfaces(typeof (IZugAPI))]
  [ComVisible(true)]
  public class ZugAPI : IZugAPI
  {
    /// <summary>
    /// Empty until the constructor sets it to "sqlite-&lt;harness pid&gt;.db3", so members used
    /// before construction do not point at any harness's file.
    /// </summary>
    private static string _dbName = "";
    private static string _tableName = "ContextVariable";
    /// <summary>
    /// The folder holding the database files is a "ZUG Logs" subfolder of the roaming
    /// application-data folder.
    /// </summary>
    private static string _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZUG Logs");
    /// <summary>
    /// Id of the nearest process named ZUG, found by walking up from the current process (it may be
    /// the current process itself). Every row stores this id in its ProcessId column.
    /// </summary>
    private static int _harnessPId = 0;
    /// <summary>
    /// Id of the process one step below the ZUG process in that walk. It stays 0 when the current
    /// process is the ZUG process itself.
    /// </summary>
    private static int _harnessChildPId = 0;
    /// <summary>
    /// The name and id of the process that created this object are filled in by the constructor and
    /// written into each log line.
    /// </summary>
    private static string currentPName = string.Empty;
    private static int currentPId = 0;

    /// <summary>
    /// Sends one line of the form "level, [pid:name]: Message : text" to a local TCP listener,
    /// opening and closing a new connection on each call.
    /// </summary>
    public void Log(string loglevel, string message)
    {
      // Line breaks become spaces and <br> markers are dropped, so each message stays on one line
      // of the stream; for example "a\r\nb<br>c" becomes "a bc".
      message = message.Replace(Environment.NewLine, " ");
      string[] strArray = message.Split(new string[1]
      {
        "<br>"
      }, StringSplitOptions.None);
      message = string.Concat(strArray);
      if (string.Compare(loglevel, "error", true) == 0 || string.Compare(loglevel, "fatal", true) == 0)
      {
        int harnessChildPid = _harnessChildPId;
        string processName = Process.GetProcessById(harnessChildPid).ProcessName;
      }
      NetworkStream networkStream = null;
      TcpClient tcpClient = null;
      try
      {
        // The fixed port 8245 is tried first. The port stored in the ZUG_PORTNO context variable
        // is read only when that connection fails.
        tcpClient = new TcpClient();
        tcpClient.Connect("127.0.0.1", 8245);
        networkStream = tcpClient.GetStream();
      }
      catch (SocketException ex1)
      {
        try
        {
          tcpClient = new TcpClient();
          // Only SocketException is caught here, so a missing or non-numeric ZUG_PORTNO leaves Log
          // with the exception from GetContextVar or int.Parse.
          tcpClient.Connect("127.0.0.1", int.Parse(GetContextVar("ZUG_PORTNO")));
          networkStream = tcpClient.GetStream();
        }
        catch (SocketException)
        {
          // When the fallback port also fails, the first socket error is printed and rethrown, not
          // the second one.
          Console.WriteLine("Unable to connect to socket : " + ex1.ToString());
          throw ex1;
        }
      }
      StreamWriter streamWriter = new StreamWriter(networkStream);
      streamWriter.AutoFlush = true;
      try
      {
        // Double quotes are escaped with a backslash. For process 1234 named runner at level info,
        // the message say "hi" becomes: info, [1234:runner]: Message : say \"hi\"
        string s = loglevel + ", [" + currentPId + ":" + currentPName + "]: Message : " + message.Replace("\"", "\\\"");
        // The line is written only while the client reports a connection. The finally block closes
        // the writer, stream and client on every path.
        if (tcpClient.Connected)
        {
          streamWriter.WriteLine(s);
          streamWriter.Flush();
          streamWriter.Close();
          networkStream.Close();
        }
        if (streamWriter != null)
          streamWriter.Close();
        if (networkStream != null)
          networkStream.Close();
        tcpClient.Close();
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.ToString());
        if (streamWriter != null)
          streamWriter.Close();
        if (networkStream != null)
          networkStream.Close();
      }
      finally
      {
        if (streamWriter != null)
          streamWriter.Close();
        if (networkStream != null)
          networkStream.Close();
        tcpClient.Close();
      }
    }

    /// <summary>
    /// Creates the storage folder and finds the harness process. It then opens the harness's
    /// database file (SQLite creates the file if it is absent) and makes sure the table exists,
    /// with one row per (ProcessId, Name) pair.
    /// </summary>
    public ZugAPI()
    {
      SQLiteConnection sqLiteConnection = new SQLiteConnection();
      try
      {
        if (!Directory.Exists(_dbPath))
          Directory.CreateDirectory(_dbPath);
        // This call must come before the file name is built, because the name uses the harness id
        // set here; for example, harness pid 4200 gives sqlite-4200.db3.
        SetHarnessAndChildPId();
        _dbName = "sqlite-" + _harnessPId + ".db3";
        sqLiteConnection.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
        sqLiteConnection.Open();
        SQLiteTransaction sqLiteTransaction = sqLiteConnection.BeginTransaction();
        SQLiteCommand sqLiteCommand = sqLiteConnection.CreateCommand();
        sqLiteCommand.CommandText = "CREATE TABLE If Not Exists  " + _tableName + "  ( [ProcessId] TEXT, [Name] TEXT, [Value] TEXT, PRIMARY KEY ([ProcessId],[Name]))";
        sqLiteCommand.ExecuteNonQuery();
        sqLiteTransaction.Commit();
        currentPName = Process.GetCurrentProcess().ProcessName;
        currentPId = Process.GetCurrentProcess().Id;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection.Close();
        sqLiteConnection.Dispose();
      }
    }

    /// <summary>
    /// Wraps text in single quotes for use in SQL and doubles any inner quote, so it's becomes
    /// 'it''s'.
    /// </summary>
    public static string Quotedstring(string src)
    {
      return "'" + src.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Insert-or-update for one variable of the current harness: a name that already exists is
    /// overwritten through AlterContextVar, and any other name gets a new row.
    /// </summary>
    private void SetContextVar(string name, string value)
    {
      SQLiteConnection sqLiteConnection = new SQLiteConnection();
      try
      {
        bool exists;
        try
        {
          // GetContextVar throws, rather than returning null, when no row exists, so in practice
          // the catch is what marks a name as new.
          exists = GetContextVar(name) != null;
        }
        catch (Exception)
        {
          exists = false;
        }
        if (exists)
        {
          AlterContextVar(name, value);
        }
        else
        {
          sqLiteConnection.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
          sqLiteConnection.Open();
          SQLiteTransaction sqLiteTransaction = sqLiteConnection.BeginTransaction();
          int num = _harnessPId;
          SQLiteCommand sqLiteCommand = sqLiteConnection.CreateCommand();
          SQLiteCommand sqLiteCommand1 = sqLiteCommand;
          string str1 = "Insert Into  ";
          string str2 = _tableName;
          string str3 = "  (ProcessId, Name, Value) values (";
          string str4 = num.ToString();
          string str5 = Quotedstring(str4);
          string str6 = ", ";
          string str7 = Quotedstring(name);
          string str8 = ", ";
          string str9 = Quotedstring(value);
          string str10 = ")";
          // Builds text such as: Insert Into  ContextVariable  (ProcessId, Name, Value) values
          // ('4200', 'X', 'y').
          string str11 = str1 + str2 + str3 + str5 + str6 + str7 + str8 + str9 + str10;
          sqLiteCommand1.CommandText = str11;
          sqLiteCommand.ExecuteNonQuery();
          sqLiteTransaction.Commit();
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection.Close();
        sqLiteConnection.Dispose();
      }
    }

    /// <summary>
    /// Returns the value stored for name under the current harness id, and throws when that name
    /// has no row.
    /// </summary>
    public string GetContextVar(string name)
    {
      SQLiteConnection sqLiteConnection1 = new SQLiteConnection();
      try
      {
        sqLiteConnection1.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
        sqLiteConnection1.Open();
        SQLiteCommand sqLiteCommand1 = sqLiteConnection1.CreateCommand();
        sqLiteCommand1.CommandText = "Select Name From " + _tableName + " Where ProcessId=" + Quotedstring(_harnessPId.ToString()) + " And Name=" + Quotedstring(name);
        // This first query only tests whether the row exists. The value itself comes from a second
        // query on the same open connection.
        if ((string) sqLiteCommand1.ExecuteScalar() == null)
          throw new Exception("ZugAPI.DLL Error : " + name + " Context Variable is not present.");
        SQLiteCommand sqLiteCommand3 = sqLiteConnection1.CreateCommand();
        sqLiteCommand3.CommandText = "Select value From " + _tableName + " Where ProcessId=" + Quotedstring(_harnessPId.ToString()) + " And Name=" + Quotedstring(name);
        return (string) sqLiteCommand3.ExecuteScalar();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection1.Close();
        sqLiteConnection1.Dispose();
      }
    }

    /// <summary>
    /// Overwrites the value of the row for this harness and name. When no row matches, the update
    /// changes nothing and no error is raised, so it cannot create a variable.
    /// </summary>
    public void AlterContextVar(string name, string value)
    {
      SQLiteConnection sqLiteConnection = new SQLiteConnection();
      try
      {
        sqLiteConnection.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
        sqLiteConnection.Open();
        SQLiteTransaction sqLiteTransaction = sqLiteConnection.BeginTransaction();
        int num = _harnessPId;
        SQLiteCommand sqLiteCommand = sqLiteConnection.CreateCommand();
        SQLiteCommand sqLiteCommand1 = sqLiteCommand;
        string[] values = new string[8]
        {
          "Update ",
          _tableName,
          " Set Value=",
          Quotedstring(value),
          " Where ProcessId=",
          Quotedstring(num.ToString()),
          " And Name=",
          Quotedstring(name)
        };
        string str = string.Concat(values);
        sqLiteCommand1.CommandText = str;
        sqLiteCommand.ExecuteNonQuery();
        sqLiteTransaction.Commit();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection.Close();
        sqLiteConnection.Dispose();
      }
    }

    /// <summary>
    /// Removes every variable stored under the given process id. The id is placed inside quotes so
    /// that it matches the TEXT column; for example, 4200 gives Where ProcessId='4200'.
    /// </summary>
    private void DeleteAll(int processId)
    {
      SQLiteConnection sqLiteConnection = new SQLiteConnection();
      try
      {
        sqLiteConnection.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
        sqLiteConnection.Open();
        SQLiteTransaction sqLiteTransaction = sqLiteConnection.BeginTransaction();
        SQLiteCommand sqLiteCommand = sqLiteConnection.CreateCommand();
        SQLiteCommand sqLiteCommand1 = sqLiteCommand;
        object[] objArray = new object[5]
        {
          (object) "Delete From ",
          (object) _tableName,
          (object) " Where ProcessId='",
          (object) processId,
          (object) "'"
        };
        string str = string.Concat(objArray);
        sqLiteCommand1.CommandText = str;
        sqLiteCommand.ExecuteNonQuery();
        sqLiteTransaction.Commit();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection.Close();
        sqLiteConnection.Dispose();
      }
    }

    /// <summary>
    /// Removes one variable of the current harness. Here the id and name go in as bound parameters
    /// instead of being quoted into the SQL text.
    /// </summary>
    private void Delete(string name)
    {
      SQLiteConnection sqLiteConnection = new SQLiteConnection();
      try
      {
        sqLiteConnection.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
        sqLiteConnection.Open();
        SQLiteTransaction sqLiteTransaction = sqLiteConnection.BeginTransaction();
        int num = _harnessPId;
        SQLiteCommand sqLiteCommand = sqLiteConnection.CreateCommand();
        SQLiteCommand sqLiteCommand1 = sqLiteCommand;
        string str = "Delete From " + _tableName + " Where ProcessId=@processId And Name=@name";
        sqLiteCommand1.CommandText = str;
        // The id is bound as text so it compares equal to the TEXT ProcessId values written by the
        // quoted inserts.
        sqLiteCommand1.Parameters.AddWithValue("@processId", num.ToString());
        sqLiteCommand1.Parameters.AddWithValue("@name", name);
        sqLiteCommand.ExecuteNonQuery();
        sqLiteTransaction.Commit();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      finally
      {
        sqLiteConnection.Close();
        sqLiteConnection.Dispose();
      }
    }

    /// <summary>
    /// Walks from the current process up through parent ids until it finds a process whose name
    /// equals ZUG, ignoring case. It keeps the id of the process seen just before that one.
    /// </summary>
    private void SetHarnessAndChildPId()
    {
      try
      {
        string str = "ZUG";
        int num1 = Process.GetCurrentProcess().Id;
        int num2 = 0;
        Process currentProcess = Process.GetCurrentProcess();
        bool flag = false;
        do
        {
          // For a chain script 30 -> host 20 -> ZUG 10, the loop ends with num1 = 10 and num2 =
          // 20. If the current process is ZUG, num2 stays 0.
          if (string.Compare(currentProcess.ProcessName, str, true) == 0)
          {
            flag = true;
          }
          else
          {
            num2 = num1;
            // The loop has no depth limit. It stops only when it finds a match or when a parent
            // lookup throws, and that exception reaches the constructor.
            num1 = this.GetParentPId(num1);
            currentProcess = Process.GetProcessById(num1);
          }
        }
        while (!flag);
        _harnessChildPId = num2;
        _harnessPId = num1;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Reads the ParentProcessId property of the WMI Win32_Process instance whose handle is this
    /// id.
    /// </summary>
    private int GetParentPId(int processId)
    {
      try
      {
        using (ManagementObject managementObject = new ManagementObject("win32_process.handle='" + processId.ToString() + "'"))
        {
          managementObject.Get();
          return Convert.ToInt32(managementObject["ParentProcessId"]);
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    private int CurrentPId
    {
      get
      {
        return currentPId;
      }
    }

    /// <summary>
    /// Splits a caret-separated argument into its parts, so "a^b^^c" gives a, b, an empty string,
    /// and c. The string array is returned as object[].
    /// </summary>
    public object[] DelimitArg(string arg)
    {
      return arg.Split('^');
    }

    /// <summary>
    /// Returns the ZUG_PWD context variable, and throws if it has never been stored.
    /// </summary>
    public string getPWD()
    {
      return this.GetContextVar("ZUG_PWD");
    }

    public string getBWD()
    {
      return this.GetContextVar("ZUG_BWD");
    }

    /// <summary>
    /// A path containing a colon, such as C:\x.txt, is returned unchanged. Any other path is joined
    /// to ZUG_PWD with a backslash, so C:\run and data\a.txt give C:\run\data\a.txt.
    /// </summary>
    public string getPWD(string filepath)
    {
      if (filepath.Contains(":"))
        return filepath;
      else
        return this.GetContextVar("ZUG_PWD") + "\\" + filepath;
    }

    /// <summary>
    /// Same rule as getPWD(filepath), but relative paths are resolved against ZUG_BWD.
    /// </summary>
    public string getBWD(string filepath)
    {
      if (filepath.Contains(":"))
        return filepath;
      else
        return this.GetContextVar("ZUG_BWD") + "\\" + filepath;
    }

    private string CurrentPName
    {
      get
      {
        return currentPName;
      }
    }
  }
}
