/*
 * Stand-in for the station server: starts it where --urls says, e.g.
 * dotnet run --project stubs/StationServer -- --urls http://127.0.0.1:5080
 */
Obdavel.Scada.Stubs.Station.StationServer.Create(args).Run();
