// Starts the stand-ins on one port: dotnet run --project stubs --urls http://localhost:5080
using PhoenixUltra3.Stubs;

StubHost.Build(args, new ServiceStub(), new RiderStub()).Run();
