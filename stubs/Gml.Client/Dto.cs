// Stand-in for the Gml.Client backend client library, which can't be had here: the backend's data shapes.
namespace Gml.Dto.Messages
{
    public class ResponseMessage
    {
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public class ResponseMessage<T> : ResponseMessage
    {
        public T? Data { get; set; }
    }
}

namespace Gml.Dto.Servers
{
    public class ServerReadDto
    {
        public bool IsOnline { get; set; }
        public int? Online { get; set; }
    }
}

namespace Gml.Dto.Mods
{
    public class ModReadDto
    {
        public string Name { get; set; } = "";
    }

    public class ModsDetailsInfoDto
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
    }
}

namespace Gml.Dto.Profile
{
    using Gml.Dto.Servers;

    // Tells a change of Servers, which the launcher fills in after the profiles are shown.
    public class ProfileReadDto : System.ComponentModel.INotifyPropertyChanged
    {
        private List<ServerReadDto> _servers = new();

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string GameVersion { get; set; } = "";
        public string Background { get; set; } = "";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public List<ServerReadDto> Servers
        {
            get => _servers;
            set
            {
                _servers = value;
                PropertyChanged?.Invoke(this, new(nameof(Servers)));
            }
        }
    }

    public class ProfileFileReadDto
    {
        public string Name { get; set; } = "";
        public string Directory { get; set; } = "";
        public string Hash { get; set; } = "";
    }

    public class ProfileReadInfoDto
    {
        public string GameVersion { get; set; } = "";
        public string JavaPath { get; set; } = "";
        public string MainClass { get; set; } = "";
        public List<string> JvmArguments { get; set; } = new();
        public List<string> GameArguments { get; set; } = new();
        public List<ProfileFileReadDto> Files { get; set; } = new();
    }
}

namespace Gml.Dto.User
{
    public class UserAuthReadDto
    {
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string AccessToken { get; set; } = "";
    }

    public class BanInfoReadDto
    {
        public string Reason { get; set; } = "";
        public DateTime? Until { get; set; }
    }
}

namespace Gml.Dto.Launcher
{
    public class LauncherVersionReadDto
    {
        public string Version { get; set; } = "";
        public string Os { get; set; } = "";
        public string Architecture { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Hash { get; set; } = "";
    }
}
