/*
 * Declares the dispatch-only COM interface that scripts call to read and change context variables,
 * resolve paths against stored working folders, and send log lines.
 */
using System.Runtime.InteropServices;

namespace ZugAPI
{
  [Guid("5CDE8D79-9F9E-4d3d-8564-EF16AA4A667B")]
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  [ComVisible(true)]
  public interface IZugAPI
  {
    string GetContextVar(string name);

    void AlterContextVar(string name, string value);

    string getPWD();

    string getPWD(string filepath);

    string getBWD();

    string getBWD(string filepath);

    void Log(string loglevel, string message);
  }
}
