using BelveLix.Services;

// Unter Windows als Dienst, sonst (Konsole, Wine) als gewöhnlicher Prozess.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "BelveLix");
builder.Services.AddBelveLix(RegistryConfigLoader.Load());
builder.Build().Run();
