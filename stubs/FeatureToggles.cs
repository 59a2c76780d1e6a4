// Stand-in for the host framework's feature toggles: a toggle is on when its key is listed in the
// environment variable ENABLED_FEATURE_TOGGLES, keys separated by ';'.
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace NationalInstruments.FeatureToggles
{
    public enum CodeReadiness
    {
        Private,
    }

    /// <summary>
    /// Exports a class that exposes feature toggles to the host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ExportFeatureTogglesAttribute : ExportAttribute
    {
        public ExportFeatureTogglesAttribute()
            : base("FeatureToggles")
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ExposeFeatureToggleAttribute : Attribute
    {
        public ExposeFeatureToggleAttribute(string category, string description, string key, CodeReadiness codeReadiness)
        {
        }
    }

    public abstract class FeatureTogglesProvider<T>
    {
        protected static FeatureToggleValueCache CreateFeatureToggleValueCache(string key)
        {
            return new FeatureToggleValueCache(key);
        }
    }

    /// <summary>
    /// Reads whether one toggle is on when it is made, and keeps that value.
    /// </summary>
    public sealed class FeatureToggleValueCache
    {
        public const string EnabledTogglesVariable = "ENABLED_FEATURE_TOGGLES";

        public FeatureToggleValueCache(string key)
        {
            string enabled = Environment.GetEnvironmentVariable(EnabledTogglesVariable) ?? string.Empty;
            IsEnabled = enabled.Split(';', StringSplitOptions.TrimEntries).Contains(key);
        }

        public bool IsEnabled { get; }
    }
}
