// Stands in for the institute's IMS server and student portal. Start: dotnet run --project stubs/ImsStub -- http://127.0.0.1:8080/
var server = new ImsStub.Server();
server.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/");
Console.WriteLine("Serving on " + (args.Length > 0 ? args[0] : "http://127.0.0.1:8080/"));
Thread.Sleep(Timeout.Infinite);
