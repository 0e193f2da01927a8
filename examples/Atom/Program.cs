// The example atom: a program that the ZUG harness starts. It makes the one ZugAPI call that its
// first argument names and prints what it returns.
using System;

namespace Atom
{
  internal class Program
  {
    private static void Main(string[] args)
    {
      // Constructing ZugAPI throws when no ZUG harness runs above this process, so every verb
      // needs one.
      ZugAPI.ZugAPI zug = new ZugAPI.ZugAPI();
      // A missing first argument throws; an unknown verb prints nothing and exits 0.
      switch (args[0])
      {
        case "get":
          Console.WriteLine(zug.GetContextVar(args[1]));
          break;
        case "alter":
          zug.AlterContextVar(args[1], args[2]);
          break;
        case "pwd":
          Console.WriteLine(args.Length > 1 ? zug.getPWD(args[1]) : zug.getPWD());
          break;
        case "bwd":
          Console.WriteLine(args.Length > 1 ? zug.getBWD(args[1]) : zug.getBWD());
          break;
        case "log":
          zug.Log(args[1], args[2]);
          break;
        case "split":
          foreach (object piece in zug.DelimitArg(args[1]))
            Console.WriteLine(piece);
          break;
      }
    }
  }
}
