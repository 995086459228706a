// Stand-in for the data server: started with `dotnet run --project stubs/DataServer -- --urls
// http://127.0.0.1:5080`.
NextUI.DataServer.DataServerApp.Build(args).Run();
