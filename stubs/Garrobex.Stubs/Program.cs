// Starts the stand-in servers: dotnet run --project stubs/Garrobex.Stubs -- --urls http://127.0.0.1:5080 [--storage FOLDER]
Garrobex.Stubs.StubServer.Build(args).Run();
