// Stand-in for the network's backend server, which can't be had here: serves the data folder given as the
// first argument (default: data/ beside the program) on the URLs in ASPNETCORE_URLS.
await Gml.Backend.BackendHost.Create(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "data")).RunAsync();
