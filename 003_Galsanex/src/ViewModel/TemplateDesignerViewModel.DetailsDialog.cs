using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Channels.Models;
using Galsanex.Properties;
using Galsanex.Services;
using Binding = Galsanex.Channels.Binding;

namespace Galsanex.ViewModel
{
  public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
  {
    /// <summary>
    /// Shows the template details dialog and, when it is confirmed with OK, saves the entered name
    /// and file name, repoints channel bindings and removes or renames the old files. Any other
    /// dialog result leaves the template untouched.
    /// </summary>
    private async Task<EditTemplateDetailsMessage> ShowDetailsMessageAsync(bool isNewTemplate)
    {
      // The second argument is true for an existing template, so it is passed separately from
      // isNewTemplate, which only controls the header and forces both values to be applied.
      EditTemplateDetailsMessage message = new(Template, !IsNew) { Animation = DorneBex.Mvvm.AnimationType.Navigation };

      if (isNewTemplate)
      {
        HeaderText = StringResources.TemplateDesigner_NewTemplate;
      }

      message.AfterHidden(async msg =>
      {
        if (message.DialogResult != DorneBex.Mvvm.UI.TaskDialogResult.OK)
        {
          return;
        }

        EditTemplateDetailsMessage msgArgs = (EditTemplateDetailsMessage)msg;

        // Extract the values from the message here because they could change/reset later...
        string oldFileName = Template.FileName;
        string oldTemplateName = Template.Name;

        // A field counts as wanted only when its control was visible in the dialog, or when the
        // template is new. A hidden control's value is never copied into the model.
        bool wantRenameFile = isNewTemplate || (msgArgs.ControlVisibleFlags & EditTemplateDetailsMessage.TemplateDetailsControl.FileName) == EditTemplateDetailsMessage.TemplateDetailsControl.FileName;
        bool wantRenameName = isNewTemplate || (msgArgs.ControlVisibleFlags & EditTemplateDetailsMessage.TemplateDetailsControl.Name) == EditTemplateDetailsMessage.TemplateDetailsControl.Name;

        // These comparisons must run before the assignments below overwrite Template.Name and
        // Template.FileName.
        bool changedName = wantRenameName && msgArgs.TemplateName != Template.Name;
        bool changedFileName = wantRenameFile && Template.FileName != msgArgs.FileName;

        // If the user wanted to change/name the file name (or it's a new template) then we'll change that model value to the user-updated value.
        if (wantRenameFile)
        {
          Template.FileName = msgArgs.FileName;
        }

        // If the user wanted to change/name the template name (or it's a new template) then we'll change that model value to the user-updated value.
        if (wantRenameName)
        {
          Template.Name = msgArgs.TemplateName;
        }

        // The template is saved under its new name before any old file is deleted, so a failure
        // after this point leaves the new copy on disk.
        await SaveTemplateToFileSystemAsync(true).ConfigureAwait(false);

        // If this is an existing template, we'll need to delete the file if the user changed the file name, or delete the folder if the user changed the template name AND the template was in its own folder...
        if (!IsNew && template != null)
        {
          try
          {
            // The folder is captured now from the old path, because the old template's storage is
            // deleted or renamed further down.
            string folderPath = TemplateStorageService.IsTemplateInOwnFolder(template.Path) ? Path.GetDirectoryName(template.Path) : null;

            // Update the channels to point to the new file name, if any have changed:
            // Update the bindings to use the new channel metadata:
            if (changedName || changedFileName)
            {
              string oldFileExtension = Path.GetExtension(oldFileName);
              string updatedFileNameWithoutExtension = Path.GetFileNameWithoutExtension(Template.FileName);
              // The new base name keeps the old file's extension, e.g. old "Plots.xml" and entered
              // "Trees" give "Trees.xml".
              string updatedFileNameWithExtension = updatedFileNameWithoutExtension + oldFileExtension;

              // Update the channel template lists with the new file name, if that ahs changed...
              if (changedFileName)
              {
                // The lookup uses the old file name so that bindings still pointing at the
                // previous file are found.
                string oldFileNameWithoutExtension = Path.GetFileNameWithoutExtension(template.FileName);

                Binding[] bindingUpdates = ChannelService
                  .GetDownloadSourceBindingGroup()
                  .Where(b => b.MatchesTemplate(oldFileNameWithoutExtension))
                  .Select(b => new Binding(b.TargetChannelName, b.Filter, b.SourceChannelName, updatedFileNameWithExtension, b.SourceRecordType, b.TargetRecordType)
                  {
                    ConfigurationOptions = b.ConfigurationOptions,
                    Mappings = b.Mappings.Select(m => new Mapping(m.SourceFieldKey, m.TargetFieldKey, m.TransformationOptions, m.ConfigurationOptions)).ToList()
                  })
                  .ToArray();

                // May get nothing if nothing mathches a binding, that's cool...
                if (bindingUpdates.Length > 0)
                {
                  await ChannelService.UpdateBindingsAsync(bindingUpdates).ConfigureAwait(false);
                }
              }

              // Update the template name metadata in any bindings, if that has changed...
              if (changedName)
              {
                // This runs after any file-name update, so it matches bindings on the new base
                // name and also on the old map's record type. Each match is rebuilt with the
                // current map's record type.
                Binding[] bindingUpdates = ChannelService
                  .GetDownloadSourceBindingGroup()
                  .Where(b => b.MatchesTemplate(updatedFileNameWithoutExtension) && b.SourceRecordType == template.Map.RecordType.Id)
                  .Select(b => new Binding(b.TargetChannelName, b.Filter, b.SourceChannelName, updatedFileNameWithExtension, Template.Map.RecordType.Id, b.TargetRecordType)
                  {
                    ConfigurationOptions = b.ConfigurationOptions,
                    Mappings = b.Mappings.Select(m => new Mapping(m.SourceFieldKey, m.TargetFieldKey, m.TransformationOptions, m.ConfigurationOptions)).ToList()
                  })
                  .ToArray();

                // May get nothing if nothing mathches a binding, that's cool...
                if (bindingUpdates.Length > 0)
                {
                  await ChannelService.UpdateBindingsAsync(bindingUpdates).ConfigureAwait(false);
                }
              }
            }

            // A changed file name deletes only the old file and never its folder. The rename
            // branch runs only when the file name is unchanged.
            if (changedFileName)
            {
              await TemplateStorageService.DeleteTemplateAsync(template, deleteContainingFolder: false).ConfigureAwait(false);
            }
            else if (changedName)
            {
              await TemplateStorageService.RenameTemplateAsync(oldTemplateName, Template, folderPath).ConfigureAwait(false);
            }
          }
          catch (Exception ex)
          {
            // Failures here are logged rather than rethrown, so the closing re-save below still
            // runs.
            Logger?.LogError(ex, $"Unable to delete the template file or folder that is being renamed, perhaps it was already gone? Name: `{oldTemplateName}`, Path `{template.Path}`");
          }
        }

        // The map is refreshed from the designer's current document and saved again after any
        // rename has finished.
        Template = Template.WithMap(currentTDMState.CurrentTemplateDoc.ClonedMapAndForm().Map);
        await SaveTemplateToFileSystemAsync().ConfigureAwait(false);
      });

      // Show completes before the AfterHidden callback finishes its work, so the returned message
      // does not mean the saves are done.
      await message.Show().ConfigureAwait(false);
      return message;
    }
  }
}
