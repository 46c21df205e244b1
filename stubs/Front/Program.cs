// Stand-in for the POS front (host program): the console start. Its argument is the built plugin DLL;
// it reads one command a line from standard input (see README).
using System;
using Resto.Front.Api.StandIn;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Front <plugin dll>");
    return 2;
}
new Front(args[0], Console.In, Console.Out, Console.IsInputRedirected).Run();
return 0;
