// Stand-in for the network's backend server, which can't be had here: the HTTP routes, every answer computed
// from the data folder and the request.
using Gml.Dto.Launcher;
using Gml.Dto.Messages;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Dto.User;

namespace Gml.Backend;

public sealed record SignInRequest(string? Login, string? Password, string? TwoFactorCode);

public static class BackendHost
{
    private static readonly string[] Systems = ["windows", "linux", "osx"];
    private static readonly string[] Architectures = ["x64", "arm64"];

    public static WebApplication Create(string dataDirectory, params string[] urls)
    {
        var builder = WebApplication.CreateBuilder(["--hostBuilder:reloadConfigOnChange=false"]);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        foreach (var url in urls) app.Urls.Add(url);
        var data = new BackendData(dataDirectory);
        bool Offered(string os, string arch) => Systems.Contains(os) && Architectures.Contains(arch) && data.LauncherFile is not null;

        app.MapPost("/api/v1/users/signin", (SignInRequest request) =>
        {
            var user = data.Users.FirstOrDefault(user => user.Login == request.Login && user.Password == request.Password);
            if (user is null) return Answer<object>(null, 401, "InvalidCredentials", "Неверный логин или пароль");
            if (user.IsBanned) return Answer(user.Ban, 403, "Banned", "Аккаунт заблокирован");
            if (user.TwoFactorCode is not null && string.IsNullOrEmpty(request.TwoFactorCode))
                return Answer<object>(null, 401, "TwoFactorRequired", "Введите код подтверждения");
            if (user.TwoFactorCode is not null && request.TwoFactorCode != user.TwoFactorCode)
                return Answer<object>(null, 401, "InvalidTwoFactorCode", "Неверный код подтверждения");
            return Answer(new UserAuthReadDto { Name = user.Name, Uuid = user.Uuid, AccessToken = user.Token });
        });

        app.MapGet("/api/v1/integrations/texture/head/{uuid}", (string uuid) =>
        {
            var path = Guid.TryParse(uuid, out var id) ? Path.Combine(data.Directory, "heads", id + ".png") : "";
            return File.Exists(path) ? Results.File(path, "image/png") : NotFound("Скин не найден");
        });

        app.MapGet("/api/v1/backgrounds/{id:guid}", (Guid id) =>
            data.Backgrounds.TryGetValue(id, out var path)
                ? Results.File(path, Path.GetExtension(path) switch { ".gif" => "image/gif", ".png" => "image/png", _ => "image/jpeg" })
                : NotFound("Фон не найден"));

        app.MapGet("/api/posts", () => Results.Text(data.Posts, "application/json"));

        app.MapGet("/api/v1/launcher/{os}/{arch}", (string os, string arch) =>
            !Offered(os, arch)
                ? NotFound("Нет версии лаунчера для этой системы")
                : Answer(new LauncherVersionReadDto
                {
                    Version = data.LauncherVersion, Os = os, Architecture = arch,
                    FileName = Path.GetFileName(data.LauncherFile), Hash = data.LauncherHash
                }));

        app.MapGet("/api/v1/launcher/{os}/{arch}/download", (string os, string arch) =>
            !Offered(os, arch)
                ? NotFound("Нет версии лаунчера для этой системы")
                : Results.File(data.LauncherFile, "application/octet-stream", Path.GetFileName(data.LauncherFile)));

        var signedIn = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var user = header.StartsWith("Bearer ") ? data.FindByToken(header["Bearer ".Length..].Trim()) : null;
            if (user is null) return Answer<object>(null, 401, "Unauthorized", "Требуется авторизация");
            if (user.IsBanned) return Answer(user.Ban, 403, "Banned", "Аккаунт заблокирован");
            return await next(context);
        });

        signedIn.MapGet("/profiles", (HttpRequest request) => Answer(data.Profiles.Select(profile => new ProfileReadDto
        {
            Name = profile.Name, Description = profile.Description, GameVersion = profile.GameVersion,
            Background = $"{request.Scheme}://{request.Host}/api/v1/backgrounds/{profile.BackgroundId}"
        }).ToList()));

        signedIn.MapGet("/profiles/server-status", () => Answer(data.Profiles.ToDictionary(profile => profile.Name, profile => profile.Servers)));

        signedIn.MapGet("/profiles/{name}/info", (string name) => WithProfile(data, name, profile => Answer(new ProfileReadInfoDto
        {
            GameVersion = profile.GameVersion, JavaPath = profile.JavaPath, MainClass = profile.MainClass,
            JvmArguments = profile.JvmArguments, GameArguments = profile.GameArguments, Files = profile.Files
        })));

        signedIn.MapGet("/profiles/{name}/mods/optional", (string name) => WithProfile(data, name, profile => Answer(profile.Files
            .Where(file => file.Directory.StartsWith("mods/") && file.Name.Contains("-optional-mod"))
            .Select(file => new ModReadDto { Name = Path.GetFileNameWithoutExtension(file.Name) })
            .ToList())));

        signedIn.MapGet("/profiles/{name}/mods/details", (string name) =>
            WithProfile(data, name, profile => Answer(profile.ModDetails ?? new List<ModsDetailsInfoDto>())));

        signedIn.MapGet("/file/{hash}", (string hash) =>
            data.FilesByHash.TryGetValue(hash.ToLowerInvariant(), out var path)
                ? Results.File(path, "application/octet-stream")
                : NotFound("Файл не найден"));

        return app;
    }

    public static string Address(this WebApplication app) =>
        app.Urls.FirstOrDefault(url => url.StartsWith("http://")) ?? app.Urls.First();

    private static IResult WithProfile(BackendData data, string name, Func<ProfileData, IResult> answer)
    {
        var profile = data.Profiles.FirstOrDefault(profile => profile.Name == name);
        return profile is null ? NotFound("Профиль не найден") : answer(profile);
    }

    private static IResult NotFound(string message) => Answer<object>(null, 404, "NotFound", message);

    private static IResult Answer<T>(T? data, int code = 200, string status = "Success", string message = "Успешно") =>
        Results.Json(new ResponseMessage<T> { Status = status, Message = message, Data = data }, statusCode: code);
}
