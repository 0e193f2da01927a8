// Stand-in for Windows' WMI (System.Management), which this machine lacks: it answers only
// what ZugAPI asks of a win32_process object, its ParentProcessId, read from /proc/<id>/stat.
using System;
using System.IO;

namespace System.Management
{
  public class ManagementObject : IDisposable
  {
    private readonly string _path;
    private uint _parentProcessId;

    public ManagementObject(string path)
    {
      _path = path;
    }

    public void Get()
    {
      // the path reads win32_process.handle='N'
      string processId = _path.Substring(_path.IndexOf('=') + 1).Trim('\'');
      string stat = File.ReadAllText("/proc/" + int.Parse(processId) + "/stat");
      // after the command name's closing ')' come the state letter, then the parent's id
      string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
      _parentProcessId = uint.Parse(fields[1]);
    }

    public object this[string propertyName]
    {
      get
      {
        // Any other property throws ArgumentException here, where System.Management throws
        // ManagementException.
        if (propertyName != "ParentProcessId")
          throw new ArgumentException("Not found", propertyName);
        return _parentProcessId;
      }
    }

    public void Dispose()
    {
    }
  }
}
