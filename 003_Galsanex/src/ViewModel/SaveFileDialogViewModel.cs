/*
 * Backs the save-file dialog. When the screen appears, it takes the title and file types from its
 * message, fills the file name with the title and selects the first file type. NavigateNext builds
 * a full path from ExportPath, FileName and SelectedFileType and raises the message's
 * SaveFileDialogEvent with that path. Close hides the message. ExportPath has to be set before
 * NavigateNext runs. OnSearchResultSelected from ISearchViewModelParent throws
 * NotSupportedException.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Model;

namespace Galsanex.ViewModel;

public class SaveFileDialogViewModel : ScreenViewModel<SaveFileDialogMessage>, ISearchViewModelParent
{
    #region Fields

    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand? _navigateNextCommand;
    private string? _fileName;
    private string? _selectedFileType;
    private string? _headerTitle;
    private List<string>? _fileTypes;

    #endregion Fields

    #region RelayCommands

    /// <summary>
    /// Each command is created on first access and reused after that.
    /// </summary>
    public AsyncRelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new AsyncRelayCommand(Close));
    public AsyncRelayCommand NavigateNextCommand => _navigateNextCommand ?? (_navigateNextCommand = new AsyncRelayCommand(NavigateNext));

    #endregion RelayCommands

    #region Properties

    public string? FileName
    {
        get => _fileName;
        set => SetProperty(ref _fileName, value);
    }

    public string? SelectedFileType
    {
        get => _selectedFileType;
        set => SetProperty(ref _selectedFileType, value);
    }

    public string? HeaderTitle
    {
        get => _headerTitle;
        set => SetProperty(ref _headerTitle, value);
    }

    public List<string>? FileTypes
    {
        get => _fileTypes;
        set => SetProperty(ref _fileTypes, value);
    }

    public string? ExportPath { get; set; }

    #endregion Properties

    #region Methods

    public Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        throw new NotSupportedException();
    }

    public override Task OnAppeared(SaveFileDialogMessage message)
    {
        HeaderTitle = message.Title;
        // The file name starts out equal to the dialog title.
        FileName = message.Title;
        FileTypes = message.FileTypes;
        // An empty or null FileTypes list leaves no type selected.
        SelectedFileType = FileTypes?.FirstOrDefault();
        return Task.CompletedTask;
    }

    private async Task NavigateNext()
    {
        // The type is appended directly to the name: with ExportPath "/exports", FileName "Report"
        // and SelectedFileType ".csv", this gives "/exports/Report.csv".
        var filePath = Path.Combine(ExportPath!, FileName + SelectedFileType);
        await Message.SaveFileDialogEvent.InvokeAsync(this, new BrowseFileEventArgs()
        {
            Filepath = filePath
        });
    }

    private Task Close()
    {
        return Message.Hide();
    }

    #endregion Methods

}
