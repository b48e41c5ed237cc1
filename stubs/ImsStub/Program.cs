// Stands in for the institute's IMS server and student portal. Start: dotnet run --project stubs/ImsStub -- http://127.0.0.1:8080/
string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
new ImsStub.Server().Start(prefix);
Console.WriteLine("Serving on " + prefix);
Thread.Sleep(Timeout.Infinite);
