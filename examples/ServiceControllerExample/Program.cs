// Prints the logon user name of the service named on the command line:
// SERVICE [MACHINE [DOMAIN USER PASSWORD]] (machine "." by default; the credentials are used to impersonate).
using System;

static class Program
{
    static void Main(string[] args)
    {
        string Arg(int i) => args.Length > i ? args[i] : null;
        var service = new ServiceController.ServiceController(args[0], Arg(1) ?? ".", Arg(2), Arg(3), Arg(4));
        Console.WriteLine(args[0] + " logs on as " + service.LogOnUserName);
    }
}
