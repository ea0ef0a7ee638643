/*
 * Shows one attachment value: optional thumbnail bytes, file name, index and a nullable
 * downloaded-locally state. It has commands to download, view, rename and save, preview and share.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues;

public interface IAttachmentRenderer : ITraitDataRenderer<AttachmentTraitData>
{
    byte[]? Thumbnail { get; }
    bool HasThumbnail { get; }
    string FileName { get; }
    bool? IsDownloadedLocal { get;  }
    int Index { get; }
    /// <summary>
    /// Unlike the plain ICommand members, this command takes a string parameter and runs
    /// asynchronously.
    /// </summary>
    AsyncRelayCommand<string> DownloadCommand { get; }
    ICommand ViewCommand { get; }
    ICommand RenameAndSaveCommand { get; }
    ICommand PreviewCommand { get; }
    ICommand ShareCommand { get; }
}
