/*
 * Defines the common read side for showing one trait value of a record. It holds the trait and its
 * record-type entry, the record and its data, storage, application, logger, and name and icon
 * details. Renderers initialize through LoadAsync, report IsLoaded, notify property changes and
 * are disposable. They also offer a view-details command with a handleable async preview event.
 */
using System.ComponentModel;
using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues;

public interface ITraitDataRenderer : ITraitDataValueProvider, ITraitDataDisplayValue, INotifyPropertyChanged, IDisposable
{
    bool IsLoaded { get; }
    Trait Trait { get; }
    RecordTypeTrait RecordTypeTrait { get; }
    RecordData RecordData { get; }
    IRecord Record { get; }
    IProjectStorage Storage { get; }
    IApplication App { get; }
    ITraitData TraitData { get; }
    string TraitName { get; }
    ILogger Logger { get; }
    AppIcon TraitIcon { get; }
    string TraitIconColor { get; }
    bool HasIcon { get; }

    /// <summary>
    /// Asynchronously initializes the renderer.
    /// </summary>
    Task LoadAsync();


    /// <summary>
    /// Sets the view details command that, when executed, navigates to the related record or viewer
    /// </summary>
    ICommand ViewDetailsCommand { get; }

    event EventHandler<HandledAsyncEventArgs>? PreviewViewDetails;
}

public interface ITraitDataRenderer<out T> : ITraitDataRenderer where T : ITraitData
{
    /// <summary>
    /// Narrows TraitData to T; covariance lets a renderer of a derived trait data type be used as a
    /// renderer of its base type.
    /// </summary>
    T TraitData { get; }
}
