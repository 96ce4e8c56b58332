// Stand-in for the network's backend server, which can't be had here: the data folder, read once at start.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gml.Client.Helpers;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Dto.Servers;
using Gml.Dto.User;

namespace Gml.Backend;

public sealed record UserData(string Login, string Password, string Name, string Uuid, string? TwoFactorCode, BanInfoReadDto? Ban)
{
    public string Token => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Login + ":" + Password)));
    public bool IsBanned => Ban is not null && (Ban.Until is null || Ban.Until > DateTime.UtcNow);
}

public sealed record ProfileData(string Name, string Description, string GameVersion, string Background, string JavaPath, string MainClass,
    List<string> JvmArguments, List<string> GameArguments, List<ServerReadDto> Servers, List<ModsDetailsInfoDto>? ModDetails)
{
    public List<ProfileFileReadDto> Files { get; set; } = new();
    public Guid BackgroundId { get; set; }
}

public sealed class BackendData
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public BackendData(string directory)
    {
        Directory = Path.GetFullPath(directory);
        Users = Read<List<UserData>>("users.json");
        foreach (var ban in Users.Select(user => user.Ban))
            if (ban?.Until is { } until)
                ban.Until = until.Kind == DateTimeKind.Local ? until.ToUniversalTime() : DateTime.SpecifyKind(until, DateTimeKind.Utc);
        Profiles = Read<List<ProfileData>>("profiles.json");
        foreach (var profile in Profiles)
        {
            var root = Path.Combine(Directory, "profiles", profile.Name);
            foreach (var path in System.IO.Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var hash = SystemHelper.ComputeSha1(path);
                FilesByHash[hash] = path;
                profile.Files.Add(new ProfileFileReadDto
                {
                    Name = Path.GetFileName(path),
                    Directory = Path.GetRelativePath(root, path).Replace('\\', '/'),
                    Hash = hash
                });
            }
            var background = Path.Combine(Directory, "backgrounds", profile.Background);
            profile.BackgroundId = new Guid(MD5.HashData(File.ReadAllBytes(background)));
            Backgrounds[profile.BackgroundId] = background;
        }
        Posts = File.ReadAllText(Path.Combine(Directory, "posts.json"));
        LauncherVersion = JsonDocument.Parse(File.ReadAllText(Path.Combine(Directory, "launcher", "version.json"))).RootElement.GetProperty("version").GetString() ?? "";
        LauncherFile = System.IO.Directory.EnumerateFiles(Path.Combine(Directory, "launcher")).FirstOrDefault(path => Path.GetFileName(path) != "version.json");
        LauncherHash = LauncherFile is null ? "" : SystemHelper.ComputeSha1(LauncherFile);
    }

    public string Directory { get; }
    public List<UserData> Users { get; }
    public List<ProfileData> Profiles { get; }
    public Dictionary<string, string> FilesByHash { get; } = new();
    public Dictionary<Guid, string> Backgrounds { get; } = new();
    public string Posts { get; }
    public string LauncherVersion { get; }
    public string? LauncherFile { get; }
    public string LauncherHash { get; }

    public UserData? FindByToken(string token) => Users.FirstOrDefault(user => user.Token == token);

    private T Read<T>(string name) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Directory, name)), Json) ?? throw new InvalidDataException(name);
}
