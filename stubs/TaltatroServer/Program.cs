// Stand-in of the cloud back end (not the maker's server): the entry point.
// dotnet run --project stubs/TaltatroServer -- --urls http://127.0.0.1:5080
TaltatroServer.Server.Create(args).Run();
