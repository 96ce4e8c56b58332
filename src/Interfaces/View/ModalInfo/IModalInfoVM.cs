using System.Windows.Input;

namespace Gml.Launcher.Interfaces.View.ModalInfo;

/// <summary>
/// What the ban card shows: the reason, the term and a command that opens the URL it is given.
/// </summary>
public interface IModalInfoVM
{
    string ReasonText { get; }
    string BanTimeText { get; }
    ICommand OpenCommand { get; }
}
