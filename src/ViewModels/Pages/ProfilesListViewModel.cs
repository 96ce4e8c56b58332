using System.Collections.ObjectModel;
using Gml.Dto.Profile;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// The profiles of the overview's sidebar and the selected one.
/// </summary>
public class ProfilesListViewModel : ReactiveObject
{
    private ProfileReadDto? _selectedProfile;

    public ProfilesListViewModel()
    {
        // WhenAnyValue emits the current SelectedProfile as soon as something subscribes, then one
        // value for each later change.
        ProfileChanged = this.WhenAnyValue(list => list.SelectedProfile);
    }

    public ObservableCollection<ProfileReadDto> Profiles { get; } = new();

    public ProfileReadDto? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedProfile, value);
            // HasSelectedProfile is computed and has no setter of its own, so it is raised here,
            // even when the selection did not change.
            this.RaisePropertyChanged(nameof(HasSelectedProfile));
        }
    }

    public bool HasSelectedProfile => SelectedProfile != null;

    public IObservable<ProfileReadDto?> ProfileChanged { get; }
}
