/*
 * Checks that the automatic capture settings keep a stored distance method through a load and a
 * save, using an in-memory project storage. SettingsStorage answers every IProjectStorage call
 * from one dictionary, which the test seeds, then reads back after saving.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using DorneBex.Core.Units;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.ViewModel
{
    /// <summary>
    /// The map's automatic capture settings load the stored method and save it again unchanged.
    /// </summary>
    public class CaptureSettingsTests
    {
        /// <summary>Project settings kept in a dictionary by key.</summary>
        public class SettingsStorage : DispatchProxy
        {
            public Dictionary<string, object?> Values { get; } = new();

            /// <summary>
            /// The first argument of every call is the setting key; SaveSettingAsync takes its
            /// value from the third argument, and every other call is treated as a lookup.
            /// </summary>
            protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            {
                var key = (string)args![0]!;
                if (targetMethod!.Name == "SaveSettingAsync")
                {
                    Values[key] = args[2];
                    return Task.CompletedTask;
                }

                // Lookups must return a generic Task, whose type argument picks the result; a
                // missing key gives null for reference types and the type's default otherwise.
                var result = targetMethod.ReturnType.GetGenericArguments()[0];
                Values.TryGetValue(key, out var value);
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, new[] { value ?? (result.IsValueType ? System.Activator.CreateInstance(result) : null) });
            }
        }

        [Fact]
        public async Task A_stored_distance_method_loads_and_saves_as_distance()
        {
            var storage = DispatchProxy.Create<IProjectStorage, SettingsStorage>();
            // The proxy object is itself a SettingsStorage, so casting through object reaches its
            // dictionary.
            var settings = (SettingsStorage)(object)storage;
            settings.Values["capture_method"] = CaptureMethod.Distance;
            settings.Values["capture_meters"] = (double?)5;
            settings.Values["capture_seconds"] = (int?)3;
            var map = Fake<IEditableMapViewModel>.Create(new()
            {
                ["Units"] = UnitSystem.Metric,
                ["Storage"] = storage,
                ["Logger"] = NullLogger.Instance,
            });
            var capture = new AutomatedCaptureSettingsViewModel(map);

            await capture.Load();
            await capture.Save();

            // Checking the stored value as well as SavedMethod catches a save that rewrites the
            // method.
            Assert.Equal(CaptureMethod.Distance, settings.Values["capture_method"]);
            Assert.Equal(CaptureMethod.Distance, capture.SavedMethod);
        }
    }
}
