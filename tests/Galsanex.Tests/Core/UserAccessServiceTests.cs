using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Galsanex.Tests.Core;

/// <summary>
/// The access tier rules of UserAccessService, joined to the account manager, the account store
/// and the licence token manager as the program joins them. The licensing server is 127.0.0.1:1,
/// which refuses every connection.
/// </summary>
public sealed class UserAccessServiceTests : IDisposable
{
    private const string UserId = "user-1";
    // Three base64url parts, as a licence token has, but signed by nobody.
    private const string UnsignedToken = "eyJhbGciOiJSUzI1NiJ9.eyJzdWIiOiJ1c2VyLTEifQ.c2lnbmF0dXJl";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "galsanex-access-" + Guid.NewGuid().ToString("N"));
    private readonly AccountRepository _repository;
    private readonly AccountManager _accountManager;

    public UserAccessServiceTests()
    {
        Directory.CreateDirectory(_root);
        var logger = Fake<LorroMex.Logging.ILogger>.Create();
        var settings = Fake<IAppSettings>.Create(new()
        {
            [nameof(IAppSettings.LicensingApiUrl)] = "http://127.0.0.1:1/",
            [nameof(IAppSettings.TokenAutoRefreshWindowMaxInMinutes)] = 5,
        });
        _repository = new AccountRepository(Fake<ILocations>.Create(new() { [nameof(ILocations.LocalUserAppDataRoot)] = _root }), logger);
        _accountManager = new AccountManager(Fake<IAuthenticationService>.Create(), new LicenseTokenManager(logger, settings), _repository,
            logger, Fake<IMachineIdProvider>.Create(), Fake<IApplication>.Create(), settings);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task NoSignedInUser_IsFree()
    {
        var service = new UserAccessService(_accountManager, NullLogger.Instance);

        Assert.Equal(UserAccessLevel.Free, await SettledLevel(service));
    }

    [Fact]
    public async Task SelectedLicenceTheServerCannotVouchFor_IsLite_AndTheTokenIsDropped()
    {
        await SignIn(expires: DateTime.UtcNow.AddYears(1));

        var service = new UserAccessService(_accountManager, NullLogger.Instance);

        Assert.Equal(UserAccessLevel.Lite, await SettledLevel(service));
        Assert.Null((await _repository.GetLicenseAssignmentsByUserIdAsync(UserId))[0].LicenseToken);
    }

    [Fact]
    public async Task ExpiredSelectedLicence_IsLite()
    {
        await SignIn(expires: DateTime.UtcNow.AddDays(-1));

        var service = new UserAccessService(_accountManager, NullLogger.Instance);

        Assert.Equal(UserAccessLevel.Lite, await SettledLevel(service));
        Assert.False(await _accountManager.EnsureScopes());
    }

    private async Task SignIn(DateTime expires)
    {
        var assignment = new LicenseAssignment("la-1", UserId, "sub-1", "Plan", "Licence", "Premium", "Owner", "owner@example.org",
            true, expires, null, "Active", new LicenseToken(UnsignedToken, "refresh", "la-1"), isSelected: true);
        await _repository.AddUserAccountAsync(new UserAccount(UserId, "User", new[] { "user@example.org" }, new[] { assignment }));
        await _repository.SetActiveAccountAsync(UserId);
        await _accountManager.RefreshActiveUserAccount();
    }

    /// <summary>
    /// The service starts at Premium and settles once its first check is done.
    /// </summary>
    private static async Task<UserAccessLevel> SettledLevel(UserAccessService service)
    {
        for (int i = 0; i < 200 && service.UserAccessLevel == UserAccessLevel.Premium; i++)
            await Task.Delay(25);
        return service.UserAccessLevel;
    }

    /// <summary>
    /// An interface whose members return the given values or else defaults.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Dictionary<string, object> _values = new();

        public static T Create(Dictionary<string, object> values = null)
        {
            var proxy = DispatchProxy.Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._values = values ?? new();
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            string name = targetMethod.Name.StartsWith("get_") ? targetMethod.Name[4..] : targetMethod.Name;
            if (_values.TryGetValue(name, out var value))
                return value;
            var type = targetMethod.ReturnType;
            if (type == typeof(Task))
                return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
            }
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
