// Stand-in for the app's server and web cabinet (see Stub.cs):
//   dotnet run --project stubs/QuameraServer -- --urls http://127.0.0.1:5080
QuameraServer.Stub.Create(args).Run();
