using System.Collections.Generic;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync;
using DorneBex.DataSync.Template;
using DorneBex.Licensing.Subscription.Interfaces;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Projects;

namespace Galsanex.Services;

/// <summary>
/// Lists available templates; isForNewProject narrows the list for project creation.
/// </summary>
public interface ITemplateLoader
{
    Task<List<TemplateOption>> GetProjectDatabaseTemplateOptions();

    Task<List<TemplateOption>> GetTemplates(bool isForNewProject = false);
}
