// Starts the stand-in PelreZo server: dotnet run --project stubs/PelreZoServer [--urls http://localhost:19200]
PelreZoServer.Server.Build(args).Run();
