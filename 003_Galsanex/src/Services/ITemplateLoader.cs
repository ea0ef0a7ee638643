/*
 * Lists template choices as lists of TemplateOption. One call covers project database templates,
 * and the other is a general list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Subscription;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel;

namespace Galsanex.Services;

public interface ITemplateLoader
{
    Task<List<TemplateOption>> GetProjectDatabaseTemplateOptions();

    /// <summary>
    /// isForNewProject is false by default, so callers building a new project must pass true to get
    /// that variant.
    /// </summary>
    Task<List<TemplateOption>> GetTemplates(bool isForNewProject = false);
}
