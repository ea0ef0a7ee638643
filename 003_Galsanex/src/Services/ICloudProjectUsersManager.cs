/*
 * Looks up the cloud users of one subscription, given its id, and returns them awaited as a List
 * of CloudUser.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Microsoft.Datasync.Client;

namespace Galsanex.Services;

public interface ICloudProjectUsersManager
{
    Task<List<CloudUser>> GetSubscriptionUsers(string subscriptionId);
}
